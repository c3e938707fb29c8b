/*
 * Contract returning the current identity's name and whether it is elevated.
 */
using System;

namespace Core.Shared.Utilities.Interfaces.Security;

public interface ISecurityDetailsProvider
{
    (String Name, Boolean Elevated) GetCurrentIdentityDetails();
}
