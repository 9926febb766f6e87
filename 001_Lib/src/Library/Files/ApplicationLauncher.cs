using System;
using System.Data.SqlClient;
using System.ServiceModel;

namespace Common {
  public delegate void ConsoleReadEventHandler(ApplicationLauncher proc, String message, bool isError);
}
