// log4net reads its configuration from Skrypter.exe.config.
[assembly: log4net.Config.XmlConfigurator]
