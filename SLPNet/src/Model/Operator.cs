/*
 * An operator, held as an integer id and a text key.
 */
namespace SLP.Model
{
    public class Operator
    {
        public int Id { get; set; }

        public string Key { get; set; }
    }
}
