// The log4net configuration ships beside the executable and writes into RENSARIACLIENT_LOGDIR.
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("rensaRia.Tests")]
