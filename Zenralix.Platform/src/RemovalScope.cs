/*
 * Flags that choose what a removal covers; AudioDevices | AppData (value 3) means both.
 */
namespace Zenralix.Platform;


[Flags]
public enum RemovalScope
{

    None = 0,


    AudioDevices = 1,


    AppData = 2,
}
