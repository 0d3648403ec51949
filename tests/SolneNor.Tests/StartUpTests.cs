using System;
using Instances;
using Xunit;

namespace SolneNor.Tests
{
    public class StartUpTests
    {
        // Under Mono ValidateAssembly takes ValidateLegacy; this build has no strong name.
        [Fact]
        public void StrongNameCheckRefusesThisUnsignedBuild()
        {
            var error = Assert.Throws<Exception>(() => StrongNameValidator.ValidateAssembly());
            Assert.StartsWith("Strong name validation for the assembly 'SolneNor'  failed. Assembly not strong-named or is tampered. ", error.Message);
        }
    }
}
