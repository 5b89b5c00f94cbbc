/*
 * Stands in for the real backend client by answering every IBrideLinClient call, after a
 * configurable delay, with canned responses chosen by the current Behaviour mode. Login, Logout
 * and GetAccount share the Loggedin flag, so account data comes only between a successful Login
 * and a Logout or timed expiry. Login itself and a background continuation can change Mode, which
 * turns two of the modes into a cycle of login, expiry and re-login. Failed logins rotate through
 * three error codes held in LoginErrorCode.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BranoTor.BrideLin.DataTypes;
using SharedUtility;

namespace BranoTor.BrideLin.Services
{
    // This mock class simulates the DS share client backend.
    public class MockBrideLinClient : IBrideLinClient
    {
        /// <summary>
        /// Selects which calls fail: AlwaysFailing makes every method return an error status, each
        /// Fail value breaks only its matching method, and the last three change how GetAccount and
        /// Login treat the login state.
        /// </summary>
        public enum Behaviour
        {
            Successful,
            AlwaysFailing,
            FailGetConfiguration,
            FailGetAccount,
            FailLogin,
            FailLogout,
            FailRegisterDevice,
            FailUpdateDeviceName,
            FailUpdateAssetData,
            FailSendSoftwareList,
            FailSignalOpenProcessEnded,
            /// <summary>
            /// With this mode and a logged-in state, GetAccount alternates between a full account
            /// and one with an empty AssetId, starting with the full one because
            /// TimeForEmptyAssetId starts false.
            /// </summary>
            GetAccountEmptyAssetIdOnEverySecondAttempt,
            /// <summary> Simulate expired pat and surname credentials </summary>
            InvalidateLoginAfterDelay,
            /// <summary> Simulate expired pat and surname credentials </summary>
            LoginInvalidButAllowNextLogin
        }

        /// <summary>
        /// Simulated session flag, set by a successful Login and cleared by Logout or the timed
        /// invalidation; GetAccount returns data only while it is true.
        /// </summary>
        public bool Loggedin { get; set; }
        /// <summary>
        /// Milliseconds each call waits before answering; 1000 by default.
        /// </summary>
        public int Delay { get; set; } = 1000;
        public bool TimeForEmptyAssetId { get; set; } = false;
        public Behaviour Mode { get; set; }

        /// <summary>
        /// Next status a failed Login returns; the switch in Login rotates it through BadRequest,
        /// Unauthorized and InternalServerError, and resets any other value to BadRequest.
        /// </summary>
        private StatusCode LoginErrorCode { get; set; }

        public async Task<ServerResponse<ConfigurationPayload>> GetConfiguration()
        {
            await Task.Delay(Delay);
            if (Mode != Behaviour.AlwaysFailing && Mode != Behaviour.FailGetConfiguration)
            {
                var mockConfiguration = new Configuration
                {
                    Region = "development",
                    SignUpUrl = "https://www.google.com/",
                    Browser = "https://www.google.com/"
                };
                var payload = new ConfigurationPayload
                {
                    Configurations = new Configuration[] { mockConfiguration },
                    DefaultRegion = "development",
                    Version = "1.0"
                };

                return new ServerResponse<ConfigurationPayload>(StatusCode.OK, payload);
            }

            return new ServerResponse<ConfigurationPayload>(StatusCode.InternalServerError, null);
        }

        public async Task<ServerResponse<AccountPayload>> GetAccount()
        {
            await Task.Delay(Delay);

            // Checked before the general condition below, which does not exclude this mode; when
            // logged out it falls through to that condition and ends as Unauthorized.
            if (Mode == Behaviour.GetAccountEmptyAssetIdOnEverySecondAttempt
                && Loggedin)
            {
                // The toggle flips on each call, so with the flag starting false, calls one, two
                // and three return full, empty and full AssetIds.
                if (TimeForEmptyAssetId)
                {
                    TimeForEmptyAssetId = false;
                    return BuildAccount(emptyAssetId: true);
                }
                else
                {
                    TimeForEmptyAssetId = true;
                    return BuildAccount(emptyAssetId: false);
                }
            }

            // LoginInvalidButAllowNextLogin counts as an expired session, so account data is
            // refused in that mode even when Loggedin is true.
            if (Mode != Behaviour.AlwaysFailing && Mode != Behaviour.FailGetAccount && Mode != Behaviour.LoginInvalidButAllowNextLogin && Loggedin)
            {
                return BuildAccount(emptyAssetId: false);
            }

            return new ServerResponse<AccountPayload>(StatusCode.Unauthorized, null);
        }

        internal static ServerResponse<AccountPayload> BuildAccount(bool emptyAssetId)
        {
            return new ServerResponse<AccountPayload>(StatusCode.OK, new AccountPayload
            {
                DisplayName = "mock.user@practice.example",
                AccountId = "12345-12345-12345",
                Region = "development",
                AssetId = emptyAssetId ? string.Empty : "54321-54321-54321"
            });
        }

        public async Task<ServerResponse<ErrorPayload>> Login(string username, string password, string region)
        {
            await Task.Delay(Delay);

            // A login succeeds only when not already logged in; a second Login without Logout
            // drops into the error rotation below, just like a failing mode.
            if (Mode != Behaviour.AlwaysFailing && Mode != Behaviour.FailLogin && !Loggedin)
            {
                Loggedin = true;

                // Simulate expired pat and surname credentials
                if (Mode == Behaviour.LoginInvalidButAllowNextLogin)
                    Mode = Behaviour.InvalidateLoginAfterDelay;

                // Simulate expired pat and surname credentials
                if (Mode == Behaviour.InvalidateLoginAfterDelay)
                {
                    // The continuation is not awaited: Login returns OK at once, and about ten
                    // seconds later the flag is cleared and Mode set so that GetAccount refuses
                    // and the next Login succeeds.
                    Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(async (invalidateTask) =>
                    {
                        Loggedin = false;
                        Mode = Behaviour.LoginInvalidButAllowNextLogin;
                    });
                }

                return new ServerResponse<ErrorPayload>(StatusCode.OK, null);
            }

            // Failed logins cycle the returned status: with LoginErrorCode at BadRequest, three
            // failed calls return BadRequest, Unauthorized, then InternalServerError with an error
            // payload, and a fourth returns BadRequest again.
            switch (LoginErrorCode)
            {
                case StatusCode.BadRequest:
                    ServerResponse<ErrorPayload> badRequestResponse = new ServerResponse<ErrorPayload>(LoginErrorCode, null);
                    LoginErrorCode = StatusCode.Unauthorized;
                    return badRequestResponse;

                case StatusCode.Unauthorized:
                    ServerResponse<ErrorPayload> unauthorizedResponse = new ServerResponse<ErrorPayload>(LoginErrorCode, null);
                    LoginErrorCode = StatusCode.InternalServerError;
                    return unauthorizedResponse;

                case StatusCode.InternalServerError:
                    ErrorPayload errorPayload = new ErrorPayload { Message = "Oh no, something bad happened.", Code = 1 };
                    ServerResponse<ErrorPayload> badResponse = new ServerResponse<ErrorPayload>(LoginErrorCode, errorPayload);
                    LoginErrorCode = StatusCode.BadRequest;
                    return badResponse;

                // Any value outside the three cases, including the field's starting value if it
                // matches none of them, is logged, reset to BadRequest and the call repeated after
                // another Delay.
                default:
                    SharedUtility.Logging.LogError($"The property {nameof(LoginErrorCode)} contained an unexpected value: {LoginErrorCode}.");
                    SharedUtility.Logging.LogDebug($"Calling method again with error code {StatusCode.BadRequest}.");
                    LoginErrorCode = StatusCode.BadRequest;
                    return await Login(username, password, region);
            }
        }

        public async Task<ServerResponse<EmptyPayload>> RegisterDevice(string deviceName, IDictionary<string, string> deviceIdentifiers)
        {
            await Task.Delay(Delay);
            if (Mode != Behaviour.AlwaysFailing && Mode != Behaviour.FailRegisterDevice)
            {
                return new ServerResponse<EmptyPayload>(StatusCode.OK, new EmptyPayload());
            }

            return new ServerResponse<EmptyPayload>(StatusCode.InternalServerError);
        }

        public async Task<ServerResponse<EmptyPayload>> Logout()
        {
            await Task.Delay(Delay);

            // In a non-failing mode only a logged-in state logs out with NoContent; a second
            // Logout returns InternalServerError.
            if (Mode != Behaviour.AlwaysFailing && Mode != Behaviour.FailLogout && Loggedin)
            {
                Loggedin = false;
                return new ServerResponse<EmptyPayload>(StatusCode.NoContent, new EmptyPayload());
            }

            return new ServerResponse<EmptyPayload>(StatusCode.InternalServerError);
        }

        public async Task<ServerResponse<EmptyPayload>> UpdateDeviceName(string newDeviceName)
        {
            await Task.Delay(Delay);
            if (Mode != Behaviour.AlwaysFailing && Mode != Behaviour.FailUpdateDeviceName)
            {
                return new ServerResponse<EmptyPayload>(StatusCode.OK, new EmptyPayload());
            }

            return new ServerResponse<EmptyPayload>(StatusCode.InternalServerError);
        }

        public async Task<ServerResponse<EmptyPayload>> UpdateAssetData(IDictionary<string, string> assetData)
        {
            await Task.Delay(Delay);
            if (Mode != Behaviour.AlwaysFailing && Mode != Behaviour.FailUpdateAssetData)
            {
                // Success here is NoContent rather than the OK used by the other device and
                // software calls.
                return new ServerResponse<EmptyPayload>(StatusCode.NoContent, new EmptyPayload());
            }

            return new ServerResponse<EmptyPayload>(StatusCode.InternalServerError);
        }

        public async Task<ServerResponse<EmptyPayload>> SendSoftwareList(IList<Software> installedSoftware)
        {
            await Task.Delay(Delay);
            if (Mode != Behaviour.AlwaysFailing && Mode != Behaviour.FailSendSoftwareList)
            {
                return new ServerResponse<EmptyPayload>(StatusCode.OK, new EmptyPayload());
            }

            return new ServerResponse<EmptyPayload>(StatusCode.InternalServerError);
        }

        public async Task<ServerResponse<EmptyPayload>> SignalOpenProcessEnded(bool success, string softwareGuid, string fileName)
        {
            await Task.Delay(Delay);
            if (Mode != Behaviour.AlwaysFailing && Mode != Behaviour.FailSignalOpenProcessEnded)
            {
                return new ServerResponse<EmptyPayload>(StatusCode.OK, new EmptyPayload());
            }

            return new ServerResponse<EmptyPayload>(StatusCode.InternalServerError);
        }
    }
}
