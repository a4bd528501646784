// RunFilterMode.cs and DiagNotifications.cs import the namespaces BACnet and BACsharp, which hold no type the framework uses.
namespace BACnet
{
}

namespace BACsharp
{
}
