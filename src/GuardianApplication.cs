namespace SurfsharkGuardianNative
{
    /// <summary>
    /// Joins the paths and the manager that the window and the monitor share.
    /// </summary>
    internal sealed class GuardianApplication
    {
        public GuardianApplication(GuardianPaths paths)
        {
            Paths = paths;
            Manager = new GuardianManager(paths);
        }

        public GuardianPaths Paths { get; private set; }
        public GuardianManager Manager { get; private set; }
    }
}
