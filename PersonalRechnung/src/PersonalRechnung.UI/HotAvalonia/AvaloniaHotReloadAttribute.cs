/*
 * Marks methods. Because it is Conditional on HOTAVALONIA_ENABLE, uses of it are kept only when
 * that symbol is defined.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace HotAvalonia
{
    [AttributeUsage(AttributeTargets.Method)]
    [ExcludeFromCodeCoverage]
    [Conditional("HOTAVALONIA_ENABLE")]
    sealed class AvaloniaHotReloadAttribute : Attribute    {
       
    }
}
