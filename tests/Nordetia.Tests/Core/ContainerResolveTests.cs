using System.Reflection;
using MvvmCross;
using MvvmCross.IoC;
using Xunit;

namespace Nordetia.Tests.Core;

[Collection(CoreContainer.Collection)]
public class ContainerResolveTests
{
    /// <summary>Issue 5: every service App.Initialize registers is built by the container filled the same way.</summary>
    [Fact]
    public void Every_service_App_Initialize_registers_resolves()
    {
        using var container = new CoreContainer();
        var resolve = typeof(IMvxIoCProvider).GetMethod(nameof(IMvxIoCProvider.Resolve));
        var failures = new List<string>();
        foreach (var type in container.AppRegistrations.Distinct())
        {
            try
            {
                Assert.NotNull(resolve.MakeGenericMethod(type).Invoke(Mvx.IoCProvider, null));
            }
            catch (TargetInvocationException ex)
            {
                failures.Add(type.FullName + ": " + ex.InnerException.GetType().Name + " " + ex.InnerException.Message);
            }
        }
        Assert.True(failures.Count == 0, string.Join("\n", failures));
        Assert.Equal(68, container.AppRegistrations.Count);
    }
}
