/*
 * Holds the sign-in state of one account: tokens, expiry, profile and account details. Each
 * service receives it through its constructor.
 */
using System;

namespace DesktopConnect.API.Model
{
    public class AccountAuth
    {
        public string Username { get; set; }
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        public long? AccountId { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public UserResponse Profile { get; set; }
        public AccountDetailsResponse Details { get; set; }
        public bool IsRefreshingToken { get; set; }
    }
}
