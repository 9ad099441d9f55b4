namespace SyneDex.My.Resources
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("SyneDex.My.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap browser_icon => (global::System.Drawing.Bitmap)ResourceManager.GetObject("browser_icon");

        internal static global::System.Drawing.Bitmap ico32 => (global::System.Drawing.Bitmap)ResourceManager.GetObject("ico32");

        internal static global::System.Drawing.Bitmap cblogo => (global::System.Drawing.Bitmap)ResourceManager.GetObject("cblogo");
    }
}
