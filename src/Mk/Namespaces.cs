// Namespaces that the game's files import and that hold nothing they use.
namespace Mk.Common.Gve { }
namespace Mk.Common.GveInterface { }
namespace Mk.Common.Mp { }
namespace Mk.Common.Gamecore { }
namespace Mk.AI { }
namespace Mk.FB { }
