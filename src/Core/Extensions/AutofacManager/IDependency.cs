namespace TorveLix.Core.Extensions.AutofacManager
{
    /// <summary>
    /// Marks a class that AutofacContainerModule registers as its interfaces, one instance per request.
    /// </summary>
    public interface IDependency
    {
    }
}
