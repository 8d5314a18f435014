/*
 * Status report carrying a single flag: whether UWF is enabled.
 */
namespace JalnoNia._Bus.Model;
public class UwfStatusMessage: StatusMessage, IMessage
{
    public bool UWFEnabled { get; set; }
}
