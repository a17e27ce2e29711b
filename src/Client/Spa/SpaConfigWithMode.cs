/*
 * Equals and GetHashCode both use Mode, Name and Key, so instances with equal triples count as one
 * key in hash sets and dictionaries.
 */
namespace Shared.Client.Spa
{
    public class SpaConfigWithMode
    {
        public string Mode { get; set; }

        public string Name { get; set; }

        public string Key { get; set; }

        public override bool Equals(object obj)
        {
            return obj is SpaConfigWithMode other && Mode == other.Mode && Name == other.Name && Key == other.Key;
        }

        public override int GetHashCode()
        {
            return (Mode, Name, Key).GetHashCode();
        }
    }
}
