using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Burn's managed host creates this class from the assembly that BootstrapperCore.config names.
[assembly: BootstrapperApplication(typeof(Dormerio.WindowsInstallerXml.Bang))]
