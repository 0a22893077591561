// Stand-in for namespaces of the maker's libraries that the project imports and uses nothing of;
// a namespace only exists in a referenced assembly when it holds a type.
namespace DRALAVAN.Lib.Core { internal static class NamespaceMarker { } }
namespace DRALAVAN.Lib.Core.Extensions { internal static class NamespaceMarker { } }
namespace DRALAVAN.Lib.Data.Core { internal static class NamespaceMarker { } }
namespace DRALAVAN.Lib.Data.Core.Extensions { internal static class NamespaceMarker { } }
namespace DRALAVAN.Lib.Data.Core.Models.Query { internal static class NamespaceMarker { } }
namespace DRALAVAN.Lib.Data.DbUtility { internal static class NamespaceMarker { } }
namespace DRALAVAN.Lib.Data.Expressions { internal static class NamespaceMarker { } }
namespace DRALAVAN.Lib.Data.Extensions { internal static class NamespaceMarker { } }
namespace DRALAVAN.Lib.Identity.Shared.Model { internal static class NamespaceMarker { } }
