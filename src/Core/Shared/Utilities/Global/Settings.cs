/*
 * Holds the global UserMessagesPoster value. Reading it throws InvalidOperationException until a
 * value that passes the IsNullOrEmpty check has been assigned, so it must be set before first use.
 */
using System;

namespace Core.Shared.Utilities.Global
{
    public class Settings : Empty
    {
        private string _userMessagesPoster;

        public string UserMessagesPoster
        {
            get
            {
                if (_userMessagesPoster.IsNullOrEmpty())
                {
                    throw new InvalidOperationException("Global setting UserMessagesPoster has not been set!");
                }

                return _userMessagesPoster;
            }
            set => _userMessagesPoster = value;
        }
    }
}
