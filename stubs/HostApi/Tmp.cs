namespace SMath.Math.Boolean { internal class Placeholder1 {} }
namespace SMath.Manager.UI { internal class Placeholder2 {} }
