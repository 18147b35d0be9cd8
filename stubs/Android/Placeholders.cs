// Namespaces the app imports without using anything from them: each holds one internal placeholder so the imports resolve.

namespace Android.Bluetooth { internal static class Placeholder { } }
namespace Android.Database { internal static class Placeholder { } }
namespace Android.Hardware.Fingerprints { internal static class Placeholder { } }
namespace Android.Media { internal static class Placeholder { } }
namespace Android.Nfc { internal static class Placeholder { } }
namespace Android.Opengl { internal static class Placeholder { } }
namespace Android.Security { internal static class Placeholder { } }
namespace AndroidX.Core.Widget { internal static class Placeholder { } }
namespace Google.Android.Material.AppBar { internal static class Placeholder { } }
namespace Google.Android.Material.Dialog { internal static class Placeholder { } }
namespace Google.Android.Material.FloatingActionButton { internal static class Placeholder { } }
namespace Java.Net { internal static class Placeholder { } }
namespace Java.Security { internal static class Placeholder { } }
namespace Javax.Crypto { internal static class Placeholder { } }
namespace Javax.Crypto.Spec { internal static class Placeholder { } }
namespace Microsoft.Maui.Animations { internal static class Placeholder { } }
namespace Microsoft.Maui.Storage { internal static class Placeholder { } }
namespace Plugin.Firebase.Auth { internal static class Placeholder { } }
namespace Plugin.Firebase.CloudMessaging { internal static class Placeholder { } }
namespace Plugin.Firebase.Core.Platforms.Android { internal static class Placeholder { } }
