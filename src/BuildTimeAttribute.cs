/*
 * Assembly-level attribute that takes a build timestamp as text and parses it into a DateTime when
 * constructed. Unparseable input throws an ArgumentException.
 */
using System;


[AttributeUsage(AttributeTargets.Assembly)]
public class BuildTimeAttribute : Attribute
{
    public DateTime BuildDateTime { get; }

    public BuildTimeAttribute(string buildDateTime)
    {
        if (DateTime.TryParse(buildDateTime, out DateTime parsedDate))
        {
            BuildDateTime = parsedDate;
        }
        else
        {
            throw new ArgumentException("Invalid date format.");
        }
    }
}
