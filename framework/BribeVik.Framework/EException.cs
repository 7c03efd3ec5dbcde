/*
 * Exception the framework and sample code throw for rule breaches, with an overload that keeps the
 * underlying cause as the inner exception.
 */
namespace BribeVik.Framework;

/// <summary>
/// 框架抛出的业务异常。
/// </summary>
public class EException : Exception
{
    public EException(string message)
        : base(message)
    {
    }

    public EException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
