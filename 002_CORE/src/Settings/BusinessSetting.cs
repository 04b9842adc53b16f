/*
 * Names one configurable component by its name, library file and namespace.
 */
namespace CORE.Settings
{
    public class BusinessSetting
    {
        public string Name { get; set; }
        public string LibraryFile { get; set; }
        public string Namespace { get; set; }
    }
}
