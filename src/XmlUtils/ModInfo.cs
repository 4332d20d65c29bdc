/*
 * Declares a class with three private string fields and an empty constructor.
 */
namespace WorldConfigs.XmlUtils
{
    public class ModInfo
    {
        string name;
        string description;
        string author;


        public ModInfo()
        {

        }
    }
}
