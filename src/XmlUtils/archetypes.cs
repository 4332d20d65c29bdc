/*
 * Declares a class whose constructor accepts two paths and ignores them.
 */
namespace WorldConfigs.XmlUtils
{
    public class archetypes
    {
        public archetypes(string baseFilePath, string modsPath)
        {
        }
    }
}
