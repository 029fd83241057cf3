/*
 * Connects an MQTT topic to a ControllerMaster device controller. The constructor subscribes to
 * controllerMaster.Topic. Each request published there is deserialized into a
 * DeviceManagerMessage, dispatched by its Action string to Open, Close, Status, Enable or Disable,
 * and the reply is published to the requester's Sender topic. The handlers build their replies the
 * same way: they copy Action, Id and Sender, translate the controller's Response through GetError,
 * and turn exceptions into error replies instead of throwing. Controller events go out as Event
 * messages on the controller's own topic.
 */
using OBMENEX.Enums;
using OBMENEX.Enums.DeviceManager;
using OBMENEX.Models.DeviceManager;
using OBMENEX.Utils;
using MasterBoard.Model;
using System;
using System.Text;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace MasterBoard
{
    public class ControllerMasterMqtt : IDisposable
    {
        private readonly MqttClient mqttClient;
        /// <summary>
        /// Owned by this instance and disposed with it. Its Topic is both the subscription topic
        /// and the Sender of event messages.
        /// </summary>
        private readonly ControllerMaster controllerMaster = new ControllerMaster();
        /// <summary>
        /// Holds the requester topic only while one message is being handled. An empty value makes
        /// the catch path reply on controllerMaster.Topic instead.
        /// </summary>
        private string TopicApp = "";
        /// <summary>
        /// Both handlers are attached before Subscribe, so a publish arriving right after
        /// subscribing still reaches this class. M2Mqtt expects one QoS byte per topic, and one
        /// topic is subscribed here.
        /// </summary>
        public ControllerMasterMqtt(ref MqttClient mqttClient, byte[] qosLevels) {
            this.mqttClient = mqttClient;
            controllerMaster.EMessageReceive += ControllerMaster_EMessageReceive;
            mqttClient.MqttMsgPublishReceived += MqttClient_MqttMsgPublishReceived;
            this.mqttClient.Subscribe(new string[] { controllerMaster.Topic }, qosLevels);
        }
        /// <summary>
        /// Turns a controller event into an unsolicited Event message. Action is the serialized
        /// DeviceAction with quotes stripped, so a JSON string "Abc" becomes Abc. Args carries the
        /// changed sensor and its new state.
        /// </summary>
        private void ControllerMaster_EMessageReceive(Response e) {
            var response =  new DeviceManagerMessage()
            {
                Type = MessageType.Event,
                Sender = controllerMaster.Topic,
                Action = Extensions.Serialize(e.DeviceAction, Serializer.Newtonsoft).Replace("\"", string.Empty),
                Args = new { Sensor = e.SensorChange.Key, State = e.SensorChange.Value }
            };
            // Published on the subscribed topic, so it comes back into
            // MqttClient_MqttMsgPublishReceived and stops there because its Type is Event, not
            // Request.
            mqttClient.Publish(response.Sender, Encoding.UTF8.GetBytes(Extensions.Serialize(response, Serializer.Newtonsoft)));
        }
        /// <summary>
        /// Reads a SerialPortSettings from Args and opens the controller on its Port. When Args is
        /// missing or unparsable, ValidateDeserialize returns null and has stored the error on the
        /// request, which is copied into the reply.
        /// </summary>
        public DeviceManagerMessage Open(DeviceManagerMessage mqttMessage) {
            DeviceManagerMessage response = new DeviceManagerMessage()
            {
                Type = MessageType.Response,
                Action = mqttMessage.Action,
                Request = mqttMessage.Id,
                Sender = mqttMessage.Sender
            };
            try {
                SerialPortSettings serialPorts = this.ValidateDeserialize<SerialPortSettings>(mqttMessage, null);
                if (serialPorts == null) { response.Error = mqttMessage.Error; return response; }

                Response r = controllerMaster.Open(serialPorts.Port);
                // Response starts with a new SensorStatus, so it is cleared to keep that default
                // snapshot out of the reply's Args.
                r.SensorStatus = null;
                response.Args = r;
                response.Success = r.Ok;
                // Args is this same Response object, so r.Error is nulled after GetError has
                // wrapped it; this keeps the exception from also being serialized inside Args.
                response.Error = GetError(r); r.Error = null;
                return response;
            }
            catch (Exception ex) {
                response.Error = new DeviceManagerException() { Type = Extensions.Serialize(OBMENEX.Enums.ErrorType.UnhandledException, Serializer.Newtonsoft).Replace("\"", string.Empty), Detail = "Un error no controlado", Exception = ex };
                return response;
            }
            finally { }
        }
        /// <summary>
        /// Needs no Args and returns the same reply shape as Open.
        /// </summary>
        public DeviceManagerMessage Close(DeviceManagerMessage mqttMessage) {
            DeviceManagerMessage response = new DeviceManagerMessage()
            {
                Type = MessageType.Response,
                Action = mqttMessage.Action,
                Request = mqttMessage.Id,
                Sender = mqttMessage.Sender
            };
            try {
                Response r = controllerMaster.Close();
                r.SensorStatus = null;
                response.Args = r;
                response.Success = r.Ok;
                response.Error = GetError(r); r.Error = null;
                return response;
            }
            catch (Exception ex) {
                response.Error = new DeviceManagerException() { Type = Extensions.Serialize(OBMENEX.Enums.ErrorType.UnhandledException, Serializer.Newtonsoft).Replace("\"", string.Empty), Detail = "Un error no controlado", Exception = ex };
                return response;
            }
            finally { }
        }
        /// <summary>
        /// Unlike Open and Close, returns only the SensorStatus from controllerMaster.Input as
        /// Args, not the whole Response.
        /// </summary>
        public DeviceManagerMessage Status(DeviceManagerMessage mqttMessage) {
            DeviceManagerMessage response = new DeviceManagerMessage()
            {
                Type = MessageType.Response,
                Action = mqttMessage.Action,
                Request = mqttMessage.Id,
                Sender = mqttMessage.Sender
            };
            try {

                SettingMasterBoard settingMasterBoard = this.ValidateDeserialize<SettingMasterBoard>(mqttMessage, null);
                if (settingMasterBoard == null) { response.Error = mqttMessage.Error; return response; }
                Response r = controllerMaster.Input(settingMasterBoard.DeviceAddress);
                response.Args = r.SensorStatus;
                response.Success = r.Ok;
                response.Error = GetError(r); r.Error = null;
                return response;
            }
            catch (Exception ex) {
                response.Error = new DeviceManagerException() { Type = Extensions.Serialize(OBMENEX.Enums.ErrorType.UnhandledException, Serializer.Newtonsoft).Replace("\"", string.Empty), Detail = "Un error no controlado", Exception = ex };
                return response;
            }
            finally { }
        }
        /// <summary>
        /// Switches on the device kind chosen by DeviceOptions at DeviceAddress. Inputs returns
        /// early with the controller's bool as Success and skips GetError. The other kinds reach
        /// the common tail, which reports r.Ok and r.Error and echoes the request settings as Args.
        /// </summary>
        public DeviceManagerMessage Enable(DeviceManagerMessage mqttMessage) {
            DeviceManagerMessage response = new DeviceManagerMessage()
            {
                Type = MessageType.Response,
                Action = mqttMessage.Action,
                Request = mqttMessage.Id,
                Sender = mqttMessage.Sender
            };
            try {
                SettingMasterBoard settingMasterBoard = this.ValidateDeserialize<SettingMasterBoard>(mqttMessage, null);
                if (settingMasterBoard == null) { response.Error = mqttMessage.Error; return response; }
                Response r = new Response();
                switch (settingMasterBoard.DeviceOptions) {
                    case DeviceOptions.Inputs:
                        response.Success = controllerMaster.Inputs(settingMasterBoard.DeviceAddress, true);
                        response.Args = settingMasterBoard;
                        return response;
                    case DeviceOptions.Out:
                        // For OUT01 to OUT03 the output is driven off and then on, so it goes
                        // through an off-to-on transition even if it was already on. Only the
                        // second call's Response is reported.
                        switch (settingMasterBoard.Out) {
                            case OUTS.OUT01:
                            case OUTS.OUT02:
                            case OUTS.OUT03:
                                controllerMaster.Out(settingMasterBoard.DeviceAddress, settingMasterBoard.Out, false);
                                r = controllerMaster.Out(settingMasterBoard.DeviceAddress, settingMasterBoard.Out, true);
                                break;
                            default:
                                r = controllerMaster.Out(settingMasterBoard.DeviceAddress, settingMasterBoard.Out, true);
                                break;
                        }
                        break;
                    case DeviceOptions.Light:
                        r = controllerMaster.Lights(settingMasterBoard.DeviceAddress, settingMasterBoard.Out, settingMasterBoard.Color, settingMasterBoard.OnTime, settingMasterBoard.OffTime);
                        break;
                    case DeviceOptions.Buzzer:
                        r = controllerMaster.Buzzer(settingMasterBoard.DeviceAddress, settingMasterBoard.OnTime, settingMasterBoard.OffTime);
                        break;
                    // Any unhandled option gets an invalid_param error. Success is not set on this
                    // path.
                    default:
                        r.SensorStatus = null;
                        response.Error = new DeviceManagerException() { Type = "invalid_param", Detail = $"Invalid Param DeviceOption Not Exists [{settingMasterBoard.DeviceOptions}]." };
                        response.Args = settingMasterBoard;
                        return response;
                }
                response.Args = settingMasterBoard;
                r.SensorStatus = null;
                response.Success = r.Ok;
                response.Error = GetError(r); r.Error = null;
                return response;
            }
            catch (Exception ex) {
                response.Error = new DeviceManagerException() { Type = Extensions.Serialize(OBMENEX.Enums.ErrorType.UnhandledException, Serializer.Newtonsoft).Replace("\"", string.Empty), Detail = "Un error no controlado", Exception = ex };
                return response;
            }
            finally { }
        }
        /// <summary>
        /// Mirrors Enable with off values: outputs are driven false in one call, lights get
        /// Color.None with zero times, and the buzzer gets zero times. None is listed explicitly
        /// but gets the same invalid_param reply as an unknown option.
        /// </summary>
        public DeviceManagerMessage Disable(DeviceManagerMessage mqttMessage) {
            DeviceManagerMessage response = new DeviceManagerMessage()
            {
                Type = MessageType.Response,
                Action = mqttMessage.Action,
                Request = mqttMessage.Id,
                Sender = mqttMessage.Sender
            };
            try {
                SettingMasterBoard settingMasterBoard = this.ValidateDeserialize<SettingMasterBoard>(mqttMessage, null);
                if (settingMasterBoard == null) { response.Error = mqttMessage.Error; return response; }
                Response r = new Response();
                switch (settingMasterBoard.DeviceOptions) {
                    case DeviceOptions.Inputs:
                        response.Args = settingMasterBoard;
                        response.Success = controllerMaster.Inputs(settingMasterBoard.DeviceAddress, false);
                        return response;
                    case DeviceOptions.Out:
                        r = controllerMaster.Out(settingMasterBoard.DeviceAddress, settingMasterBoard.Out, false);
                        break;
                    case DeviceOptions.Light:
                        r = controllerMaster.Lights(settingMasterBoard.DeviceAddress, settingMasterBoard.Out, Color.None, 0, 0);
                        break;
                    case DeviceOptions.Buzzer:
                        r = controllerMaster.Buzzer(settingMasterBoard.DeviceAddress, 0, 0);
                        break;
                    case DeviceOptions.None:
                    default:
                        response.Args = settingMasterBoard;
                        r.SensorStatus = null;
                        response.Error = new DeviceManagerException() { Type = "invalid_param", Detail = $"Invalid Param DeviceOption Not Exists [{settingMasterBoard.DeviceOptions}]." };
                        return response;
                }
                response.Args = settingMasterBoard;
                r.SensorStatus = null;
                response.Success = r.Ok;
                response.Error = GetError(r); r.Error = null;
                return response;
            }
            catch (Exception ex) {
                response.Error = new DeviceManagerException() { Type = Extensions.Serialize(OBMENEX.Enums.ErrorType.UnhandledException, Serializer.Newtonsoft).Replace("\"", string.Empty), Detail = "Un error no controlado", Exception = ex };
                return response;
            }
            finally { }
        }
        /// <summary>
        /// Returns null when the controller reported no exception. Otherwise Detail embeds Buffer,
        /// which is the only place it appears, because Response suppresses Buffer in its own
        /// serialization.
        /// </summary>
        private DeviceManagerException GetError(Response res) => res.Error != null ? new DeviceManagerException() { Type = Extensions.Serialize(OBMENEX.Enums.ErrorType.UnhandledException, Serializer.Newtonsoft).Replace("\"", string.Empty), Detail = $"Buffer: [{Extensions.Serialize( res.Buffer, Serializer.Newtonsoft)}]", Exception = res.Error } : null;
        /// <summary>
        /// Calls ToString on Args and deserializes that text as T. On any failure it writes
        /// required_param or invalid_param to the request's Error and returns the passed-in value.
        /// Every caller passes null, so callers test for null and copy mqttMessage.Error.
        /// </summary>
        private T ValidateDeserialize<T>(DeviceManagerMessage mqttMessage, T value) {
            try {
                // When Args is null, this ToString call throws, and that is how the catch
                // recognises the required_param case.
                value = ((object)mqttMessage.Args).ToString().Deserialize<T>();
                return value;
            }
            catch (Exception) {
                if (mqttMessage.Args == null)
                    mqttMessage.Error = new DeviceManagerException() { Type = "required_param", Detail = "Required param Type : [" + typeof(T).Name + "]." };
                else
                    mqttMessage.Error = new DeviceManagerException() { Type = "invalid_param", Detail = "Invalid Param param Type, you need : [" + typeof(T).Name + "]." };
                return value;
            }
        }
        /// <summary>
        /// Fires for every publish on the shared client, so messages for other topics and empty
        /// payloads are dropped before any parsing.
        /// </summary>
        private void MqttClient_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e) {
            if (e.Topic != controllerMaster.Topic)
                return;

            if (e.Message.Length == 0)
                return;

            DeviceManagerMessage mqttMessage = null;
            try {
                Console.WriteLine($"Recived Command [1/2][{DateTime.Now}]");
                var message= e.Message.GetString();
                Console.WriteLine(message);
                mqttMessage = message.Deserialize<DeviceManagerMessage>();
                // Events echoed back on this topic stop here, as do payloads that deserialize to
                // null. The finally block still runs and resets TopicApp.
                if (mqttMessage?.Type != MessageType.Request) return;

                // Saved before dispatch so the catch block can still reply to the requester after
                // mqttMessage has been replaced.
                TopicApp = mqttMessage.Sender;
                switch (mqttMessage.Action) {
                    case "open": mqttMessage = Open(mqttMessage); break;
                    case "close": mqttMessage = Close(mqttMessage); break;
                    case "status": mqttMessage = Status(mqttMessage); break;
                    case "enable": mqttMessage = Enable(mqttMessage); break;
                    case "disable": mqttMessage = Disable(mqttMessage); break;
                    default:
                        mqttMessage = new DeviceManagerMessage()
                        {
                            Type = MessageType.Response,
                            Action = mqttMessage.Action,
                            Request = mqttMessage.Id,
                            Sender = mqttMessage.Sender,
                            Error = new DeviceManagerException() { Type = "invalid_param", Detail = $"No existe el accion requerida {mqttMessage.Action}." }
                        };
                        break;
                }

                // Every handler copies the request's Sender, so each reply goes to the topic the
                // requester named.
                mqttClient.Publish(mqttMessage.Sender, Encoding.UTF8.GetBytes(mqttMessage.Serialize()));
            }
            catch (Exception ex) {
                // Detail carries the raw payload. Request is null when the exception came from
                // deserialization itself.
                mqttMessage = new DeviceManagerMessage() { Request = mqttMessage?.Id, Type = MessageType.Response, Sender = e.Topic, Error = new DeviceManagerException() { Type = "unhandled_exception", Detail = e.Message.GetString(), Exception = ex } };
                mqttClient.Publish(TopicApp == "" ? controllerMaster.Topic : this.TopicApp, Encoding.UTF8.GetBytes(mqttMessage.Serialize()));
            }
            finally {
                // Cleared after every message so a later failure cannot reply to an earlier
                // requester.
                TopicApp = "";
                Console.WriteLine($"Recived Command [2/2][{DateTime.Now}]");
            }
        }
        #region IDisposable Support
        private bool disposedValue = false;
        /// <summary>
        /// On explicit disposal, detaches the publish handler from the shared client and disposes
        /// the owned controller. The finalizer path changes only the flag, and disposedValue makes
        /// repeat calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    mqttClient.MqttMsgPublishReceived -= MqttClient_MqttMsgPublishReceived;
                    this.controllerMaster?.Dispose();
                }
                disposedValue = true;
            }
        }
        ~ControllerMasterMqtt() { Dispose(false); }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
