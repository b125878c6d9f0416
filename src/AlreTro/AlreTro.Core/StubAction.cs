/*
 * Parsed without regard to case from the stub XML attribute; None, the zero default, means no
 * stubbing.
 */
namespace AlreTro
{
    public enum StubAction
    {
        None = 0,
        IfNotUsed,
        Force,
    }
}
