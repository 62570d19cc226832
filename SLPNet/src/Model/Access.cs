/*
 * A DeviceRecord subtype with no fields of its own; Program makes these for the access command.
 */
namespace SLP.Model
{
    public class Access : DeviceRecord
    {
    }
}
