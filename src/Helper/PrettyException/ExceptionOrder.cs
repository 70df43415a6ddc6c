#nullable enable
namespace Dormerio.Helper.PrettyException;

/// <summary>Sort order.</summary>
public enum ExceptionOrder
{
    /// <summary>Ascending.</summary>
    Ascending,

    /// <summary>Descending.</summary>
    Descending,
}
