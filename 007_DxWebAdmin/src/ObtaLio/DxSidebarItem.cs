/*
 * Holds the name, status text and status image for one sidebar entry.
 */
namespace ObtaLio
{
    public class DxSidebarItem
    {
        public string Name = "";
        public string Status = "";
        public string StatusImg = "";
    }
}
