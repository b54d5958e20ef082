/*
 * Reads an installation manifest XML file into a new InstallationManifest in one forward pass.
 * ReadFromXml walks the elements and hands each known element name to a helper that copies its
 * attributes onto the manifest. A basePackage or brandPackage element sets _elementType, and later
 * package and assemblyIdentity elements use it to decide where their data goes, so a package must
 * follow its wrapper in document order. Any failure while parsing is logged and rethrown as
 * InvalidInstallManifestException.
 */
using System;
using Updater.Exceptions;
using System.Xml;
using System.IO;
using Updater.Log;

namespace Updater.Manifest
{
    public class InstallationManifestReader
    {
        /// <summary>
        /// Set only by basePackage and brandPackage elements and never cleared by ReadFromXml, so
        /// it keeps its last value until another wrapper element is read; it starts as None.
        /// </summary>
        private PackageElementType _elementType;
        /// <summary>
        /// The manifest being built by the current ReadFromXml call; the private Read helpers write
        /// into it.
        /// </summary>
        private InstallationManifest _installationManifest;
        public InstallationManifest ReadFromXml(string file)
        {
            Log.Logger.Info(@"Checking if manifest file {0} exists.", file);
            if (!File.Exists(file))
            {
                throw new InvalidInstallManifestException(file, "Manifest doesn't exist");
            }
            // A new manifest is created on each call; PackageDirectory is the folder holding the
            // manifest file, e.g. "C:\pkg\m.xml" gives "C:\pkg".
            _installationManifest = new InstallationManifest();
            _installationManifest.ManifestFile = file;
            _installationManifest.PackageDirectory = Path.GetDirectoryName(file);
            try
            {
                XmlTextReader reader = null;
                try
                {
                    Log.Logger.WriteFile(file);
                    reader = new XmlTextReader(file);
                    // With no resolver, external resources the document points to are not fetched.
                    reader.XmlResolver = null;
                    // Whitespace-only nodes are skipped, so only the node types handled in the
                    // switch reach it.
                    reader.WhitespaceHandling = WhitespaceHandling.None;
                    while (reader.Read())
                    {
                        // Only Element nodes feed the manifest; text, CDATA, comments,
                        // declarations and end tags are only echoed to the console and never
                        // stored.
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // Each helper reads only attributes of the current element, so
                                // child content is reached by later iterations of the same loop.
                                if (reader.Name == "installation")
                                {
                                    ReadInstallation(reader);
                                }
                                if (reader.Name == "identity")
                                {
                                    ReadIdentity(reader);
                                }
                                if (reader.Name == "description")
                                {
                                    ReadDescription(reader);
                                }
                                if (reader.Name == "basePackage")
                                {
                                    // basePackage and brandPackage carry no data of their own;
                                    // they only mark which slot the following package elements
                                    // fill.
                                    _elementType = PackageElementType.Base;
                                }
                                if (reader.Name == "brandPackage")
                                {
                                    _elementType = PackageElementType.Brand;
                                }
                                if (reader.Name == "package")
                                {
                                    ReadPackage(reader);
                                }
                                if (reader.Name == "assemblyIdentity")
                                {
                                    ReadAssemblyIdentity(reader);
                                }
                                break;
                            case XmlNodeType.Text:
                                Console.Write(reader.Value);
                                break;
                            case XmlNodeType.CDATA:
                                Console.Write("<![CDATA[{0}]]>", reader.Value);
                                break;
                            case XmlNodeType.ProcessingInstruction:
                                Console.Write("<?{0} {1}?>", reader.Name, reader.Value);
                                break;
                            case XmlNodeType.Comment:
                                Console.Write("<!--{0}-->", reader.Value);
                                break;
                            case XmlNodeType.XmlDeclaration:
                                Console.Write("<?xml version='1.0'?>");
                                break;
                            case XmlNodeType.DocumentType:
                                Console.Write("<!DOCTYPE {0} [{1}]", reader.Name, reader.Value);
                                break;
                            case XmlNodeType.EntityReference:
                                Console.Write(reader.Name);
                                break;
                            case XmlNodeType.EndElement:
                                Console.Write("</{0}>", reader.Name);
                                break;
                        }
                    }
                }
                finally
                {
                    // Closes the reader before the outer catch runs, whether parsing finished or
                    // threw.
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Logger.Error(e, "Failed to parse manifest.");
                throw new InvalidInstallManifestException(file, "Failed to parse manifest.", e);
            }
            return _installationManifest;
        }
        private void ReadInstallation(XmlTextReader reader)
        {
            // If installation has no attributes, the manifest's Version stays unset.
            if (reader.HasAttributes)
            {
                _installationManifest.Version = reader.GetAttribute("manifestVersion");
            }
        }
        private void ReadIdentity(XmlTextReader reader)
        {
            if (reader.HasAttributes)
            {
                Identity i = new Identity();
                i.Name = reader.GetAttribute("name");
                i.Version = new Version(reader.GetAttribute("version"));
                i.Revision = reader.GetAttribute("revision");
                i.SpecialBuild = reader.GetAttribute("specialBuild");
                i.Language = reader.GetAttribute("language");
                i.ProcessorArchitecture = reader.GetAttribute("processorArchitecture");
                _installationManifest.Identity = i;
            }
        }
        private void ReadDescription(XmlTextReader reader)
        {
            if (reader.HasAttributes)
            {
                Description d = new Description();
                d.Publisher = reader.GetAttribute("publisher");
                d.Product = reader.GetAttribute("product");
                d.Root = reader.GetAttribute("root");
                // The attribute is read under the name "supprtUrl" as it stands.
                d.SupportUrl = reader.GetAttribute("supprtUrl");
                d.ErrorUrl = reader.GetAttribute("errorReportUrl");
                d.HasBrandPackage = ToBool(reader.GetAttribute("hasBrandPackage"));
                d.Environment = reader.GetAttribute("environment");
                _installationManifest.Description = d;
            }
        }
        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case; null, empty or other text
        /// such as "yes" or "1" gives false.
        /// </summary>
        private static bool ToBool(string value)
        {
            bool b;
            if (bool.TryParse(value, out b))
            {
                return b;
            }
            return false;
        }
        private void ReadPackage(XmlTextReader reader)
        {
            // A Package is created even when the element has no attributes, so an empty package
            // still fills its slot.
            Package p = new Package();
            if (reader.HasAttributes)
            {
                p.Codebase = reader.GetAttribute("codebase");
                p.Hash = reader.GetAttribute("hash");
                p.Name = reader.GetAttribute("name");
                string s = reader.GetAttribute("size");
                if (!string.IsNullOrEmpty(s))
                {
                    // A non-numeric size such as "12kb" throws FormatException and fails the read;
                    // a missing or empty size leaves Size untouched.
                    p.Size = long.Parse(s);
                }
                Log.Logger.Info(@"Dowloaded zip package size is {0}", p.Size);
                p.ProductName = reader.GetAttribute("product");
                p.AppStartUp = reader.GetAttribute("appstartup");
            }
            // The package lands in the slot chosen by the latest wrapper element; when
            // _elementType is still None it is dropped.
            if (_elementType == PackageElementType.Base)
            {
                _installationManifest.BasePackage = p;
            }
            if (_elementType == PackageElementType.Brand)
            {
                _installationManifest.BrandPackage = p;
            }
        }
        /// <summary>
        /// Copies assembly attributes into an AssemblyIdentity and stores it only while inside the
        /// base package; under a brand package or with no wrapper it is discarded.
        /// </summary>
        private void ReadAssemblyIdentity(XmlTextReader reader)
        {
            if (reader.HasAttributes)
            {
                AssemblyIdentity a = new AssemblyIdentity();
                a.Type = reader.GetAttribute("type");
                a.ProcessorArchitecture = reader.GetAttribute("processorArchitecture");
                a.Language = reader.GetAttribute("language");
                // As with the identity, a missing or malformed version throws and fails the whole
                // manifest read.
                a.Version = new Version(reader.GetAttribute("version"));
                a.Name = reader.GetAttribute("name");
                if (_elementType == PackageElementType.Base)
                {
                    // Relies on BasePackage having been set by an earlier package element under
                    // basePackage.
                    _installationManifest.BasePackage.AssemblyIdentity = a;
                }
            }
        }
        /// <summary>
        /// Marks which package slot the next package element fills; None is the default value of
        /// the field.
        /// </summary>
        private enum PackageElementType
        {
            None,
            Base,
            Brand
        }
    }
}
