namespace AlreTro.EngineStripping.Reporting
{
    public enum DependencyReason
    {
        None = 0,
        InScene,
        IsUnityObjectAndMemberMarked,
        IsUnityObjectAndRequiredByNativeMemberMarked,
        IsUnityObjectAndTypeMarkedInRequiredManner,
        ModuleReference,
        EditorSetting,
        NonstrippableModule,
    }
}
