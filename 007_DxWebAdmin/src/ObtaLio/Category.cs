/*
 * Holds a named, described group with Readonly, Hidden and Expand flags and an Items list of
 * strings that starts empty.
 */
using System.Collections.Generic;

namespace ObtaLio
{
    public class Category
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Readonly { get; set; }
        public bool Hidden { get; set; }
        public bool Expand { get; set; }
        public List<string> Items = new List<string>();
    }
}
