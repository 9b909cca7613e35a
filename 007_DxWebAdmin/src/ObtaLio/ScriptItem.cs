/*
 * Pairs a script's text with its file extension in a small value type.
 */
namespace ObtaLio
{
    public struct ScriptItem
    {
        public string ScriptContent;
        public string ScriptExtension;

        public ScriptItem(string scriptcontent, string scriptextension)
        {
            ScriptContent = scriptcontent;
            ScriptExtension = scriptextension;
        }
    }

}
