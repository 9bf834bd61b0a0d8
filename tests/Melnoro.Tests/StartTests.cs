extern alias PatcherUpdate;

namespace Melnoro.Tests
{
    using System;
    using System.Reflection;
    using Xunit;

    public class StartTests
    {
        [Fact]
        public void HelperLoadsMelnoroAssembliesFromItsEmbeddedZip()
        {
            Assembly resolved = PatcherUpdate::Melnoro.EmbeddedAssemblies.ResourceAssemblyResolver.OnResolveAssembly(null, new ResolveEventArgs("Melnoro.Core, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));

            Assert.Equal("Melnoro.Core", resolved.GetName().Name);
            Assert.NotNull(resolved.GetType("Melnoro.Core.Pathing"));
            Assert.Null(PatcherUpdate::Melnoro.EmbeddedAssemblies.ResourceAssemblyResolver.OnResolveAssembly(null, new ResolveEventArgs("Not.Embedded")));
        }
    }
}
