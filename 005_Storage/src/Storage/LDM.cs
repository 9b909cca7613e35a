namespace Storage
{
    /// <summary>
    /// No member is 0, so default(ComponentState) has no name.
    /// </summary>
    public enum ComponentState
    {
        Active = 3,
        Standby = 4,
    }

    public enum VolumeLayout
    {
        Striped = 1,
        Spanned = 2,
        Raid = 3,
    }
}
