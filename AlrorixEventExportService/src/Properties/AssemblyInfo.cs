// log4net reads its settings from the log4net section of the .exe.config file.
[assembly: log4net.Config.XmlConfigurator(Watch = true)]
