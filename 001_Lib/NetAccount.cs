/*
 * Declares combinable account-kind filter flags; ALL is 59, the OR of the other five values.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Common {
  [Flags]
  public enum NetAccountFilter {
    TEMP_DUPLICATE = 1,
    NORMAL = 2,
    INTERDOMAIN_TRUST = 8,
    WORKSTATION_TRUST = 16,
    SERVER_TRUST = 32,
    ALL = 59,
  }
}
