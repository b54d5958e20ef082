namespace Updater.Properties
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Resources.resx: the URL protocol key names, the progress view's
    /// images and the wizard's fonts.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Updater.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string ProtocolHandleKey => ResourceManager.GetString("ProtocolHandleKey", Culture);
        internal static string ProtocolHandleDefaultData => ResourceManager.GetString("ProtocolHandleDefaultData", Culture);
        internal static string ProtocolHandleUrlProtocolValueName => ResourceManager.GetString("ProtocolHandleUrlProtocolValueName", Culture);
        internal static string ProtocolDefaultIconSubKeyName => ResourceManager.GetString("ProtocolDefaultIconSubKeyName", Culture);
        internal static string ProtocolHandleShellSubKeyName => ResourceManager.GetString("ProtocolHandleShellSubKeyName", Culture);
        internal static string ProtocolHandleShellSubKeyData => ResourceManager.GetString("ProtocolHandleShellSubKeyData", Culture);
        internal static string ProtocolHandleOpenSubKeyName => ResourceManager.GetString("ProtocolHandleOpenSubKeyName", Culture);
        internal static string ProtocolHandleCommandSubKeyName => ResourceManager.GetString("ProtocolHandleCommandSubKeyName", Culture);
        internal static string ProtocolHandleApplicationSubKeyName => ResourceManager.GetString("ProtocolHandleApplicationSubKeyName", Culture);
        internal static string ProtocolHandleAppSubKeyValueName => ResourceManager.GetString("ProtocolHandleAppSubKeyValueName", Culture);
        internal static string ProtocolHandlePopupTitle => ResourceManager.GetString("ProtocolHandlePopupTitle", Culture);

        internal static Bitmap drawer => (Bitmap)ResourceManager.GetObject("drawer", Culture);
        internal static Bitmap tablets => (Bitmap)ResourceManager.GetObject("tablets", Culture);
        internal static Bitmap hat => (Bitmap)ResourceManager.GetObject("hat", Culture);
        internal static Bitmap people => (Bitmap)ResourceManager.GetObject("people", Culture);

        internal static byte[] Archer_Bold => (byte[])ResourceManager.GetObject("Archer_Bold", Culture);
        internal static byte[] MyriadPro_Regular => (byte[])ResourceManager.GetObject("MyriadPro_Regular", Culture);
    }
}
