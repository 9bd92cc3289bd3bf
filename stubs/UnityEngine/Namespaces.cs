// Stand-in for the Unity engine: namespaces that the game's files import and use nothing from.
namespace UnityEngine.SceneManagement { }
namespace UnityEngine.Networking { }
namespace UnityEngine.Assertions { }
namespace UnityEngine.Profiling { }
namespace Pathfinding { }
namespace Stores { }
