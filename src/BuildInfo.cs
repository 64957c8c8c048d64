/// <summary>
/// Names the running build, for log headers.
/// </summary>
public class BuildInfo
{
    public string GetBuildInfoString ()
    {
        var assembly = typeof (BuildInfo).Assembly.GetName ();
        return string.Format ("{0} {1}", assembly.Name, assembly.Version);
    }
}
