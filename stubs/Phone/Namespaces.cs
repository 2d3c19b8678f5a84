// The sources import these namespaces of the phone's libraries and use nothing from them; each
// holds one internal marker so that the import resolves.
namespace System.Windows.Documents { internal static class Imported { } }
namespace System.Windows.Ink { internal static class Imported { } }
namespace System.Windows.Media.Animation { internal static class Imported { } }
namespace System.Windows.Resources { internal static class Imported { } }
namespace System.Windows.Shapes { internal static class Imported { } }
namespace Microsoft.Phone.Info { internal static class Imported { } }
namespace Microsoft.Xna.Framework.Input.Touch { internal static class Imported { } }
namespace Microsoft.Xna.Framework.Media { internal static class Imported { } }
