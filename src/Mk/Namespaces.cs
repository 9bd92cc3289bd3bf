// Namespaces that the game's files import and that hold nothing they use.
namespace Mk.Common.Gve { }
namespace Mk.Common.GveInterface { }
namespace Mk.Common.Mp { }
namespace Mk.AI { }
namespace Mk.FB { }
// Imported namespaces of the engine and libraries; they must be declared in this assembly, since an
// empty namespace of a referenced assembly is not visible.
namespace UnityEngine.SceneManagement { }
namespace UnityEngine.Networking { }
namespace UnityEngine.Assertions { }
namespace UnityEngine.Profiling { }
namespace Pathfinding { }
namespace Stores { }
namespace Photon { }
