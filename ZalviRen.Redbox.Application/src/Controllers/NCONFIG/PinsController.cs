using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    public class PinsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<AccessPointsController>();
        public PinsController(App app) : base(app)
        {
        }

        public async Task Save(Guid accessPointId, int pin)
        {
            await Ble.WithConnectionToNConfig(accessPointId, CurrentPinCode,
                async (client, _) =>
                {
                    var pinString = pin.ToString();
                    // The write uses the stored current PIN to connect. A cancelled connection
                    // reports the new PIN as not applied.
                    await client.WritePinCodeAsync(pinString).ConfigureAwait(false); // The NConfig instance will throw an exception if there's an error

                    // ToString of an int never yields an empty string, so the success response
                    // always follows a completed write.
                    if (!String.IsNullOrEmpty(pinString))
                        this.App.Respond("nconfig.pin:validated", new { accessPointId = accessPointId, valid = true, pin = pin, pinWasChanged = true });
                },
                taskCancelled =>
                {
                    this.App.Respond("nconfig.pin:validated",
                        new { accessPointId = accessPointId, valid = false, pin = pin, pinWasChanged = false });

                    return TaskTools.NoOp();
                },
                deferDisconnect: false,
                useLongPair: false
            ).ConfigureAwait(false);

            // The fixed delay runs after the response is sent, whatever the outcome, before the
            // task completes.
            await Task.Delay(3000);
        }


        public async Task Validate(Guid accessPointId, List<string> pins)
        {
            bool validPinFound = false;
            var response = new object();
            // PINs are tried in list order, one connection each, and the first that connects wins.
            foreach (var pinToTry in pins)
            {
                await Ble.WithConnectionToNConfig(accessPointId, pinToTry,
                    async (client, _) =>
                    {
                        // A successful connection stores the working PIN for all later
                        // connections.
                        CurrentPinCode = pinToTry;
                        validPinFound = true;

                        // The PIN must be numeric, or the parse throws after the PIN has already
                        // been stored.
                        response = new { accessPointId = accessPointId, valid = true, pin = int.Parse(pinToTry) };
                    },
                    taskCancelled =>
                    {
                        response = new { accessPointId = accessPointId, valid = false };
                        return TaskTools.NoOp();
                    },
                    deferDisconnect: false,
                    useLongPair: false
                ).ConfigureAwait(false);

                if (validPinFound) break;
            }

            // Only the last attempt's outcome is sent. An empty list sends a plain object with no
            // fields.
            App.Respond("nconfig.pin:validated", response);
        }
    }
}
