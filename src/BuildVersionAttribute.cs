/*
 * Assembly-level attribute that stores a build version string exactly as given, with no parsing or
 * checks.
 */
using System;


[AttributeUsage(AttributeTargets.Assembly)]
public class BuildVersionAttribute : Attribute
{
    public string BuildVersion { get; }

    public BuildVersionAttribute(string version)
    {
        BuildVersion = version;
    }
}
