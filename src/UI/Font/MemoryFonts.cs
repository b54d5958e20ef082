using System;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Updater.UI.Font
{
    public static class MemoryFonts
    {
        [DllImport("gdi32.dll", EntryPoint = "AddFontMemResourceEx")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv,
                                                          [In] ref uint pcFonts);

        private static PrivateFontCollection pfc { get; set; }

        static MemoryFonts()
        {
            if (pfc == null)
                pfc = new PrivateFontCollection();
        }

        public static void AddMemoryFont(Byte[] fontResource)
        {
            IntPtr pointer;
            uint fontCount = 0;
            // The font bytes go into unmanaged memory because both AddFontMemResourceEx and
            // AddMemoryFont take a pointer.
            pointer = Marshal.AllocCoTaskMem(fontResource.Length);
            Marshal.Copy(fontResource, 0, pointer, fontResource.Length);
            AddFontMemResourceEx(pointer, (uint) fontResource.Length, IntPtr.Zero, ref fontCount);
            // PrivateFontCollection only lists families loaded here; each call appends, so GetFont
            // indexes follow the order fonts were added. The collection reads the font from this
            // memory for as long as it lives, so the memory is not freed.
            pfc.AddMemoryFont(pointer, fontResource.Length);
        }

        /// <summary>
        /// fontIndex must lie within Families, or the indexer throws; size is in points by default.
        /// </summary>
        public static System.Drawing.Font GetFont(int fontIndex, float fontSize = 20, FontStyle fontStyle = FontStyle.Regular)
        {
            return new System.Drawing.Font(pfc.Families[fontIndex],
                                           fontSize, fontStyle);
        }

        public static string UnicodeToChar(string hex)
        {
            // Hex digits only, no "0x" prefix; for example "f015" gives code point 0xF015.
            return Char.ConvertFromUtf32(int.Parse(hex, NumberStyles.HexNumber));
        }
    }
}
