// TEMPORARY placeholder (crew helper removes it once the real types exist)
namespace SyneVan { public class TinyPdf{public class Page{}} public class NewRoleOption{} }
