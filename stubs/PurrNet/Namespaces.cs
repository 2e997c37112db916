// Stand-in for PurrNet namespaces the game imports but takes no type from (PurrNet networking library).
namespace PurrNet.Codegen { internal static class Placeholder { } }
namespace PurrNet.Logging { internal static class Placeholder { } }
namespace PurrNet.Packets { internal static class Placeholder { } }
namespace PurrNet.Pooling { internal static class Placeholder { } }
namespace PurrNet.Utils { internal static class Placeholder { } }
namespace PurrNet.Packing.ExtendedEquality { internal static class Placeholder { } }
