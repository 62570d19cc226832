/*
 * The same id-and-key shape as Operator, in the SLP.Net.Model namespace.
 */
namespace SLP.Net.Model
{
    public class SlpOperator
    {
        public int Id { get; set; }

        public string Key { get; set; }
    }
}
