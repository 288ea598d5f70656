// Stand-in for UnityEngine.Scripting: the attribute that keeps a class from being stripped from a
// build. Nothing is stripped here, so it only marks.
using System;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}
