namespace Maps.Common.Various
{
    /// <summary>
    /// The Maps name of the background process the savers derive from; the work, the worker and the
    /// Started/ProgressChanged/Finished events are Rendario's.
    /// </summary>
    public abstract class BackgroundProcess : Rendario.Applications.Common.BackgroundProcess
    {
    }
}
