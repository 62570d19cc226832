namespace SLP.Model
{
    public enum ActionModel : byte
    {
        ForDevice = 1
    }

    public enum ActionKind : byte
    {
        Changed = 2
    }

    /// <summary>
    /// A change recorded by the API, such as a device's settings changed.
    /// </summary>
    public class Action
    {
        public int Id { get; set; }

        public ActionModel Model { get; set; }

        public int RefId { get; set; }

        public ActionKind Kind { get; set; }

        public int Utc { get; set; }
    }
}
