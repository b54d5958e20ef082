/*
 * Finds slash-prefixed switches in a command-line array and reads their values. A switch is an
 * argument that starts with "/". Its name runs up to the first '=' or ':' and is matched, ignoring
 * case, against either a full name or an abbreviation. Its value is the text after that delimiter,
 * or else the following arguments up to the next switch, joined with spaces. The static overloads
 * build a new instance for each lookup.
 */
using System;
using System.Linq;

namespace Updater
{
	public class CommandLineSwitchUtility
	{
		public CommandLineSwitchUtility(string[] args)
		{
			if (args == null)
			{
				throw new ArgumentNullException("args");
			}

			_args = args;
			// For an ordinary C# array these are 0 and Length - 1, so an empty array gives an
			// upper bound of -1 and both search loops run zero times.
			_lbound = _args.GetLowerBound(0);
			_ubound = _args.GetUpperBound(0);

		}

		/// <summary>
		/// Locates the end of the name/value part. ':'  and '=' are the 
		/// possible delimiters
		/// </summary>
		/// <param name="arg"></param>
		/// <returns></returns>
		private static int FindStop (string arg)
		{
			// Searching from index 1 skips the leading slash, so any hit is above zero. When both
			// delimiters occur the earlier one wins: "/env:QA=1" has ':' at 4 and '=' at 7, so 4
			// is returned.
			int stop1 = arg.IndexOf('=', 1);
			int stop2 = arg.IndexOf(':', 1);

			if (stop1 > 0)
			{
				if ((stop2 > 0) && (stop2 < stop1))
				{
					return stop2;
				}
				return stop1;
			}

			if (stop2 > 0)
			{
				return stop2;
			}

			return -1;
		}

		public string FindSwitchValue(string name, string abbreviation, string defaultValue)
		{
			var temp = FindSwitchValue(name, abbreviation);
			// A switch given without a value yields "" and so also falls back to the default.
			temp = (string.IsNullOrEmpty(temp) ? defaultValue : temp);
			return temp;
		}

		public string FindSwitchValue(string name, string abbreviation)
		{
			for (int i = _lbound; i <= _ubound; i++)
			{
				if ((_args[i].StartsWith("/")) && (_args[i].Length > 1))
				{
					string arg = _args[i];

					// see if there is a value with the argument
					int stop = FindStop(arg);
					if (stop > 0)
					{
						arg = arg.Substring(1, stop - 1);
					}
					else
					{
						arg = arg.Substring(1);
					}

					if ((string.Compare(arg, name, true, System.Globalization.CultureInfo.InvariantCulture) == 0) ||
						(string.Compare(arg, abbreviation, true, System.Globalization.CultureInfo.InvariantCulture) == 0))
					{
						//argument found
						//check for a value
						if (stop > 0)
						{
							return _args[i].Substring(stop + 1);
						}

						// Without an inline value, the arguments up to the next switch form the
						// value; if there are none the result is "", which still differs from the
						// null returned for a missing switch.
						if ((i == _ubound) || (_args[i + 1].StartsWith("/")))
						{
							return "";
						}

						//find the end of the values
						int end = Array.FindIndex(_args, i + 1, x => x.StartsWith("/"));
						end = (end == -1 ? _ubound + 1 : end);

						// Example: {"/install","C:\My","Pkg","/silent"} gives i = 0 and end = 3,
						// so two items are joined into "C:\My Pkg".
						return string.Join(" ", _args, i + 1, end - i - 1);
					}
				}
			}

			return null;
		}

		public bool FindSwitch(string name, string abbreviation)
		{
			// Uses the same name parsing as FindSwitchValue but ignores any value, so
			// "/silent:false" still counts as present.
			for (int i = _lbound; i <= _ubound; i++)
			{
				if ((_args[i].StartsWith("/")) && (_args[i].Length > 1))
				{
					string arg = _args[i];

					// see if there is a value with the argument
					int stop = FindStop(arg);
					if (stop > 0)
					{
						arg = arg.Substring(1, stop - 1);
					}
					else
					{
						arg = arg.Substring(1);
					}

					if ((string.Compare(arg, name, true, System.Globalization.CultureInfo.InvariantCulture) == 0) ||
						(string.Compare(arg, abbreviation, true, System.Globalization.CultureInfo.InvariantCulture) == 0))
					{
						return true;
					}
				}
			}

			return false;
		}

		public static string FindSwitchValue(string[] args, string name, string abbreviation)
		{
			// Each call parses afresh, and a null array throws ArgumentNullException from the
			// constructor.
			CommandLineSwitchUtility m = new CommandLineSwitchUtility(args);
			return m.FindSwitchValue(name, abbreviation);
		}

		public static string FindSwitchValue(string[] args, string name, string abbreviation, string defaultValue)
		{
			CommandLineSwitchUtility m = new CommandLineSwitchUtility(args);
			return m.FindSwitchValue(name, abbreviation, defaultValue);
		}

		public static bool FindSwitch(string[] args, string name, string abbreviation)
		{
			CommandLineSwitchUtility m = new CommandLineSwitchUtility(args);
			return m.FindSwitch(name, abbreviation);
		}

		private readonly string[] _args;
		private readonly int _lbound;
		private readonly int _ubound;
	}
}
