/*
 * A DeviceRecord subtype with no fields of its own; Program makes these for the clock command.
 */
namespace SLP.Model
{
    public class Clock : DeviceRecord
    {
    }
}
