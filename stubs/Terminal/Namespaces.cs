// Stand-in for the terminal's libraries: namespaces the module imports that hold nothing it uses.
namespace Lanralin.Common.LocalizeManager { internal static class Namespace { } }
namespace Lanralin.Utils { internal static class Namespace { } }
namespace Lanralin.Mzi { internal static class Namespace { } }
namespace Solvelin.Ace.Dialogs { internal static class Namespace { } }
namespace Solvelin.Ace.SSheet { internal static class Namespace { } }
namespace Solvelin.Ace.Utils { internal static class Namespace { } }
