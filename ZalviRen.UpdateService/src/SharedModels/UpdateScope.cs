namespace ZalviRen.UpdateService.SharedModels {
    /// <summary>
    /// An enumeration that represents the "scope" of an update.
    /// <para> e.g. An update can be scoped to the namespace, it's channel, or even down to the file level.
    /// </para>
    /// </summary>
    public enum UpdateScope {
        /// <summary>
        /// Values are ordered from widest to narrowest; parsing and path building follow this
        /// order.
        /// </summary>
        Namespace,
        Channel,
        Product,
        Component,
        Version,
        File
    }
}
