/*
 * The assembly this type is compiled into, read once.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Shared;

public static class MainAssembly
{
    public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}
