// TEMPORARY placeholder (boat-LAN helper removes it once the real types exist)
namespace SyneVan { public class LanSealServer{public class Reply{}} public class LanSealClient{public class Result{}} }
