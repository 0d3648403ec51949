namespace Instances
{
    internal static class DongleAccessor
    {
        /// <summary>
        /// Called first by DongleManager.Init: a library whose strong name does not check out
        /// stops Init here.
        /// </summary>
        internal static void InitApp(System.Windows.Application app)
        {
            StrongNameValidator.ValidateAssembly();
        }
    }
}
