namespace ThermReport.Core.Engine;

/// <summary>The input could not be meshed.</summary>
public sealed class MeshException : System.Exception
{
    public MeshException(string message) : base(message) { }
}
