namespace AlreTro.Modification
{
    public enum PassResult
    {
        NoneAvailable = 0,
        Modified,
        WaitingOnDependencies,
    }
}
