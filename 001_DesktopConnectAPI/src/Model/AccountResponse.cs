/*
 * A list of Account entries, so a JSON array deserializes straight into it.
 */
using System.Collections.Generic;

namespace DesktopConnect.API.Model
{
    public class AccountResponse : List<Account>
    {
    }
}
