namespace Valtalix.Agent.Core.Registry;

/// <summary>
/// The build numbers written into an element's <c>PlatformVersions</c>
/// element: <see cref="Dxp"/>, <see cref="Edp"/>, <see cref="MaxDxp"/>,
/// and <see cref="MaxEdp"/>, each as a BuildNumber attribute.
/// </summary>
public sealed record AltiumPlatformVersions(
    string Dxp,
    string Edp,
    string MaxDxp,
    string MaxEdp);
