/*
 * Declares two read-only flags through which a row reports editing or assigning.
 */
namespace SyneVan;

public interface IRowMode
{
    bool IsEditing { get; }
    bool IsAssigning { get; }
}
