// Stand-in for the script-export markers that the Bridge's generator reads.
using System;

public enum Export
{
    Default,
    Sealed,
}

[AttributeUsage(AttributeTargets.All)]
public class ExportAttribute : Attribute
{
    public Export Export;
}

[AttributeUsage(AttributeTargets.All)]
public class NotExportAttribute : Attribute
{
}
