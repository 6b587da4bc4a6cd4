namespace Alderel.ProductRuntime;
internal static class BackendSelection
{
    /// <summary>
    /// True when a server already listens on 6969 and this owner may not start or attach one of
    /// its own: the user runs that server separately, so it is used as an external server. The
    /// listener table is read only in that case.
    /// </summary>
    public static bool UseExternalLocalConnection(bool allowServerStart, bool allowAttach, Func<IReadOnlyList<TcpListenerIdentity>> listeners) =>
        (!allowServerStart || !allowAttach) && listeners().Count > 0;
}
