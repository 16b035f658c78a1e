// TEMPORARY placeholder (watch helper removes it once the real types exist)
namespace SyneVan { public class WatchChart{public class ChartRow{}} }
