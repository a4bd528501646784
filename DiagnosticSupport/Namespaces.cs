// RunFilterMode.cs and DiagNotifications.cs import the namespaces BACnet and BACsharp, which hold no type the framework uses.
namespace BACnet
{
}

namespace BACsharp
{
}

// Diagnostics import these namespaces (using BACnetLibrary.Packets; using NamedPipeDiagnostics; ...), which hold no type they use.
namespace BACnetLibrary.Packets
{
}

namespace BACnetLibrary.DataLink
{
}

namespace BACnetLibrary.ExchangeWrappers
{
}

namespace BACnetLibrary.Network
{
}

namespace BACnetLibrary.IOLayer
{
}

namespace BACnetLibrary.CompiledObjects
{
}

namespace BACnetLibrary.DataObjects
{
}

namespace NamedPipeDiagnostics
{
}

// The WriteProperty / ReadPropertyMultiple / Who-Has diagnostics import these too, for no type they use.
namespace GeneralLibrary
{
}

namespace DiagnosticLibrary
{
}

namespace DeviceKnowledgeBase
{
}

namespace BACnetLibrary.RuleSets
{
}

namespace BACnetLibrary.Exceptions
{
}

// The object-model diagnostics import these, which hold no type they use.
namespace BACnetLibrary.Protocol
{
}

namespace BDT_Functions
{
}

namespace DiagnosticSupport.Dashboard
{
}

// Diagnostic_SAck_NetworkLayer.cs imports these, which hold no type it uses.
namespace Bacnet_Basic_Printer_Control
{
}

namespace GUILibrary.Tree_Node
{
}

namespace xmlEPICSconfigurationLib
{
}
