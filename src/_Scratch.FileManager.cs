// TEMPORARY placeholder (FileManager helper removes it once FileManager.cs exists)
namespace SyneVan { public static class FileManager{} }
