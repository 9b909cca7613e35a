/*
 * Describes one setting as a flat record. It holds ID, name, category and description text, a Type
 * string, Readonly, Hidden and Conflict flags, and the current, default and original values, all
 * as strings.
 */
using System.Reflection;

namespace ObtaLio
{
    public class GlobalItem
    {
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public string ID { get; set; }
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public string Name { get; set; }
        /// <summary>
        /// Category here is a plain string, separate from the Category class.
        /// </summary>
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public string Category { get; set; }
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public string Description { get; set; }
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public string Type { get; set; }
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public bool Readonly { get; set; }
        /// <summary>
        /// Value, DefaultValue and OrigValue are strings, so typed values must be converted to text
        /// before being stored here.
        /// </summary>
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public string Value { get; set; }
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public string DefaultValue { get; set; }
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public string OrigValue { get; set; }
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public bool Hidden { get; set; }
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public bool Conflict { get; set; }
    }
}
