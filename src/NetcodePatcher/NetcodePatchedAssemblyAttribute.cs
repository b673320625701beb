/*
 * Defines an attribute that can only mark a module and carries no data.
 */
using System;

namespace DrawableWhiteboard.NetcodePatcher
{
    [AttributeUsage(AttributeTargets.Module)]
    internal class NetcodePatchedAssemblyAttribute : Attribute
    {
    }
}
