using System.IO;
using System.Reflection;

namespace RennoRio.Business
{
    /// <summary>
    /// The word mappings written as defaultmappings.xml on first run (DefaultMappings.xml, an
    /// embedded resource of this assembly).
    /// </summary>
    public static class DefaultMappings
    {
        public static string Mappings
        {
            get
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RennoRio.Business.DefaultMappings.xml"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
