/*
 * Keeps a TCP connection to a local controller, on port 7001 at an address from preferences, and
 * polls it every 50 ms from a background loop started in the constructor. Incoming bytes are added
 * to a static buffer, split into messages ending in 0x04 and passed to dominaPlus for parsing. A
 * counter of empty polls can raise Handler_SocketMuto once when enabled. Static helpers find a
 * plant by UDP multicast and save or read mesh credentials on a remote server in a
 * character-shifted Base64 form. OpenIOTCheck stores a target in the *_Check fields, then OpenIOT
 * and OpenIOTConnect resolve a local or remote address and either connect or report it to a
 * listener.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AVEbusSharp;
using System.Net.Sockets;
using System.Text;
using Microsoft.Maui.Networking;
using LantaTec;
using System.Linq;
using Newtonsoft.Json;

namespace lantatec_ios.ServiceClasses
{
    public class EldaDex
    {
        /// <summary>
        /// Static, so all EldaDex instances share it; it holds received bytes that have no 0x04
        /// terminator yet, and is null when empty.
        /// </summary>
        private static byte[] pendingBuffer = null;

        /// <summary>
        /// Runs StartTimer, whose loop never ends, so polling lasts for the whole life of the
        /// process.
        /// </summary>
        private Task readerTask;

        /// <summary>
        /// Off by default and set by EnableCheckMuto; while false, currCheckMuto still counts but
        /// never raises Handler_SocketMuto.
        /// </summary>
        private bool enableCheckMuto = false;
        /// <summary>
        /// Number of polls in a row that read no bytes while connected; reset to 0 by any read and
        /// by EnableCheckMuto.
        /// </summary>
        private int currCheckMuto = 0;
        /// <summary>
        /// Set by OpenIOTConnect: from ConnectionSupport.getCookie for a remote plant, otherwise a
        /// new empty container.
        /// </summary>
        private System.Net.CookieContainer Cookie_Check = null;
        /// <summary>
        /// Created on each successful OpenIOTCheck connection; it stops either when the mesh node
        /// count reply arrives or when its first 2000 ms tick fires.
        /// </summary>
        private System.Timers.Timer timerConnect_Check = null;
        /// <summary>
        /// When null, OpenIOT and the mesh reply handler connect right away; otherwise they only
        /// report the resolved address to this listener.
        /// </summary>
        private LantaTec.iOnIOTIpAddressListener IOTListener = null;


        /// <summary>
        /// Raised from ListenForTCPPackets with null event arguments once the silence count passes
        /// 250 while the check is enabled.
        /// </summary>
        public event EventHandler<EventArgs_SocketMuto> Handler_SocketMuto;

        public AVEDominaPlus dominaPlus = new AVEDominaPlus();
        /// <summary>
        /// Read once at construction from the "directConnectionLocaleIp" preference, falling back
        /// to GlobalValues.directConnectionLocaleIp; ConnectEvent uses it when no address is given,
        /// and OpenIOT compares against it to spot an access point.
        /// </summary>
        public string EldaDexAPIPAddress = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context).GetString("directConnectionLocaleIp", GlobalValues.directConnectionLocaleIp);
        private int EldaDexAPPort = 7001;  //valore di defauly
        /// <summary>
        /// Replaced by a new TcpClient on each real connect attempt; the polling loop reads this
        /// field on every pass, so it picks up the new client.
        /// </summary>
        private TcpClient client = new TcpClient();


        /// <summary>
        /// These three values are written by OpenIOTCheck and read later by OpenIOT, OpenIOTConnect
        /// and the mesh reply handler; a null Impianto_Check means a local plant, and any other
        /// value means remote.
        /// </summary>
        private string IPAddress_Check = "";
        private string MACAddress_Check = "";
        private string Impianto_Check = "";


        //************************************************************************************
        public EldaDex()
        {
            readerTask = Task.Run(() => { StartTimer(); });
            readerTask.ConfigureAwait(false);
        }


        //************************************************************************************
        public bool Disconnect()
        {
            try
            {
                // Errors are swallowed and true is returned in every case, so callers can call
                // this even when no connection was opened.
                client.GetStream().Close();
                client.Client.Disconnect(false);
            }
            catch { }
            Console.WriteLine("SCONNESSO");
            return true;


        }

        //************************************************************************************
        public bool ConnectEvent(string ip_address = null, int timeout = 4000)
        {
            // If already connected, it returns true and keeps the current connection, even when
            // ip_address names a different host.
            if (client.Connected)
            {
                return true;
            }

            try
            {
                client = new TcpClient();
                // Clears the shared buffer so that partial bytes from an earlier connection are
                // not joined to the new stream.
                pendingBuffer = null;

                // Blocks the caller for up to timeout ms, 4000 by default; on timeout the client
                // is closed and false returned, and a refused connection surfaces as an exception
                // caught below.
                if (!client.ConnectAsync(ip_address != null ? ip_address : EldaDexAPIPAddress, EldaDexAPPort).Wait(timeout))
                {
                    client.Close();
                    return false;
                }
                return true;

            }
            catch (Exception )
            {
                return false;
            }
        }

        //**************************************************************************
        public bool CallEvent(byte[] ABtxdata)
        {
            // Writes the whole array and flushes it; it returns false when not connected or when
            // the write throws IOException, and lets other exceptions reach the caller.
            if (client.Connected)
            {
                try
                {
                    client.GetStream().Write(ABtxdata, 0, ABtxdata.Length);
                    client.GetStream().Flush();
                    return true;
                }
                catch (System.IO.IOException) { }
            }
            return false;
        }


        //************************************************************************************
        async void StartTimer()
        {
            // Each pass waits 50 ms and then polls once, so 250 empty polls take at least 12.5 s.
            while (true)
            {
                await Task.Delay(50);
                ListenForTCPPackets();

            }
        }

        //************************************************************************************
        private int ListenForTCPPackets()
        {
            int bytesRead = 0;

            // With no connection the loop just returns 0 and does not touch currCheckMuto.
            if (client == null)
            {
                return 0;
            }

            if (client.Connected)
            {
                try
                {
                    if (client.Available > 0)
                    {
                        // Sized from Available at this moment; bytes that arrive later are read on
                        // the next poll.
                        Byte[] abData = new Byte[client.Available];

                        bytesRead = client.GetStream().Read(abData, 0, abData.Length);

                        // enqueue message
                        enqueueNewBytesOnPendingBuffer(abData, bytesRead);
                        byte[] message = null;
                        // Drains every complete message now in the buffer; a trailing partial
                        // message stays there until later bytes finish it.
                        do
                        {
                            // listen for packets in queue
                            // ITEM 1: CHECK IF THERE IS A $...0x04 PACKET IN QUEUE
                            message = extractMessage();

                            if (message != null)//C## il pacchetto è stato processato e quindi notificato il ricevimento del pacchetto
                                                // and processed the packet that the listener 
                                                // has been notified and is able to use
                            {
                                string packet_string = "";
                                try
                                {
                                    Console.Write("Received Message:");
                                    packet_string = System.Text.Encoding.UTF8.GetString(message);
                                    Console.WriteLine(packet_string);
                                    // Exceptions from UTF-8 decoding or parsing are logged and the
                                    // loop goes on, so one bad message does not drop the ones
                                    // after it.
                                    dominaPlus.ParseDplusCommand(message);
                                }
                                catch (Exception ex)
                                {

                                    Console.WriteLine("DPlusMessage: " + ex.Message);

                                }

                            }
                        }
                        while (message != null);
                    }

                    // A poll with nothing available also leaves bytesRead at 0, so an idle but
                    // open socket counts as silent.
                    if (bytesRead > 0)
                    {
                        currCheckMuto = 0;
                    }
                    else
                    {
                        currCheckMuto++;
                    }


                    // Fires once, then turns the check off; EnableCheckMuto(true) must be called
                    // again to re-arm it.
                    if (enableCheckMuto && currCheckMuto > 250)
                    {
                        enableCheckMuto = false;
                        currCheckMuto = 0;
                        Handler_SocketMuto(this, null);

                    }

                }
                catch (Exception ex)
                {

                    System.Console.WriteLine("A socket error has occurred: " + ex.Message);
                }
            }

            return bytesRead;
        }


        //*************************************************************************************************
        /// <summary>
        /// Takes the free mem space ( maximum length of the buffer) and appends the n new byte into the buffer
        /// </summary>
        /// <param name="buffer">buffer maximum length containing space for new bytes</param>
        /// <param name="n">number of read bytes from the incoming buffer</param>
        public static void enqueueNewBytesOnPendingBuffer(Byte[] buffer, int n)
        {

            // Only the first n bytes of buffer are used, so a larger array can be passed. For
            // example, pending [0x41] plus n=2 from [0x42,0x04,...] gives [0x41,0x42,0x04].
            if (pendingBuffer == null)
            {
                pendingBuffer = new byte[n];
                Array.Copy(buffer, pendingBuffer, n);
            }
            else
            {
                byte[] messageToBeProcessed = new byte[pendingBuffer.Length + n];
                Array.Copy(pendingBuffer, messageToBeProcessed, pendingBuffer.Length);
                Array.Copy(buffer, 0, messageToBeProcessed, pendingBuffer.Length, n);
                pendingBuffer = messageToBeProcessed;
            }
        }

        //*************************************************************************************************
        public static byte[] extractMessage()
        {
            int i = 0;
            byte[] message = null;
            int bytesLeftInPendingBuffer = 0;

            if (pendingBuffer != null)
            {
                // Scans for the first 0x04, which marks the end of a message.
                while (i < pendingBuffer.Length && pendingBuffer[i] != 0x04)
                {
                    i++;
                }

                // The returned message includes the 0x04 byte. For example, pending
                // [0x41,0x42,0x04,0x43] yields [0x41,0x42,0x04] and leaves [0x43] pending; with no
                // 0x04 it returns null and keeps the buffer as is.
                if (i < pendingBuffer.Length && pendingBuffer[i] == 0x04)
                { // complete message extraction
                    message = new byte[i + 1];
                    Array.Copy(pendingBuffer, 0, message, 0, i + 1);
                    bytesLeftInPendingBuffer = pendingBuffer.Length - (i + 1);

                    if (bytesLeftInPendingBuffer > 0)
                    {
                        byte[] newpending = new byte[bytesLeftInPendingBuffer];
                        Array.Copy(pendingBuffer, i + 1, newpending, 0, bytesLeftInPendingBuffer);
                        pendingBuffer = newpending;

                        Console.WriteLine("FOUND MESSAGE BUT PENDING LEN =" + bytesLeftInPendingBuffer);
                    }
                    else
                    {
                        // The buffer goes back to null when it is used up exactly, which enqueue
                        // treats as empty.
                        pendingBuffer = null;
                    }
                }
                else
                {
                    bytesLeftInPendingBuffer = pendingBuffer.Length;
                }
            }
            return message;
        }
        //------------------------------------------------------------------------------------
        public void EnableCheckMuto(bool enable)
        {
            // Resetting the count makes a newly enabled check wait a full 250 silent polls before
            // firing.
            enableCheckMuto = enable;
            currCheckMuto = 0;
        }




        /*******************************************************************************************
         *************** UDP OPERATIONS ************************************************************
         *******************************************************************************************
        */
        public static UDPReponse findImpianto(string Mac)
        {
            Console.WriteLine("UDP Sender DEMO");
            // The loop below sends up to five times, at n_Attempts 0 through 4, with a 2 s sleep
            // between tries. Each try can also wait 2 s for a reply, so a miss blocks the caller
            // for about 18 s.
            int Max_Attempts = 4;

            int n_Attempts = 0;

            UDPReponse impianto = null;

            bool loop = true;
            while (loop)
            {
                // The multicast address comes from the "directConnectionMulticastIp" preference,
                // falling back to the global default; the request goes to port 6000 with the text
                // "MAC=" followed by the given value.
                impianto = sendUDPMulticastMessageAndWaitResponse(Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context).GetString("directConnectionMulticastIp", GlobalValues.directConnectionMulticastIp), 6000, "MAC=" + Mac);
                if (impianto != null || n_Attempts >= Max_Attempts)
                {
                    loop = false;

                }
                else
                {
                    Thread.Sleep(2 * 1000);

                    n_Attempts++;
                }

            }
            return impianto;
        }


        //*************************************************************************************
        // IOT UTILITY
        //*************************************************************************************
        private static UDPReponse sendUDPMulticastMessageAndWaitResponse(string multicastaddress,
                                                                                 int remotePort,
                                                                                 string textToSend)
        {
            AVEDominaPlus dominaPlus = new AVEDominaPlus();

            UdpClient udpClient = new UdpClient();
            // Receive throws SocketException with TimedOut after 2 s with no datagram, which ends
            // the wait loop below.
            udpClient.Client.ReceiveTimeout = 2000; //2 seconds

            System.Net.IPEndPoint remote = new
            System.Net.IPEndPoint(System.Net.IPAddress.Parse(multicastaddress), remotePort);

            System.Text.UTF8Encoding encoder = new
            System.Text.UTF8Encoding();

            Byte[] send_buffer = encoder.GetBytes(textToSend);

            try
            {
                udpClient.Send(send_buffer, send_buffer.Length, remote);

                Console.WriteLine("SENT " + textToSend + "USING OUTGOING UDP PORT " + ((System.Net.IPEndPoint)udpClient.Client.LocalEndPoint).Port);

                bool Timeout_Uscito = false;
                bool response_arrivata = false;
                do
                {
                    // wait for answers
                    try
                    {

                        System.Net.IPEndPoint endPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);

                        // Only the first reply is used: the method builds a response from it and
                        // returns at once.
                        byte[] recv_buffer = udpClient.Receive(ref endPoint);

                        string received_MESSAGGE = encoder.GetString(recv_buffer);

                        Console.WriteLine("Received: " + received_MESSAGGE + " from " + endPoint.Address.ToString());
                        response_arrivata = true;
                        string received_IPADDRESS = endPoint.Address.ToString();
                        Console.Write("IP: " + received_IPADDRESS);

                       

                        // The sender counts as a router only when the mesh device type parsed from
                        // the reply is GATEWAY.
                        bool isRouter = false;
                        if (dominaPlus.UDPListener_getMeshDeviceFromUdpReply
                                                    (received_MESSAGGE) ==
                                AVEDominaPlus.IotPlant.GATEWAY)
                        {
                            isRouter = true;
                        }

                        UDPReponse response = new UDPReponse();
                        response.ip_address = endPoint.Address.ToString();
                        response.mac = dominaPlus.UDPListener_getMacAddressFromUdpReply(received_MESSAGGE);
                        response.nome = dominaPlus.UDPListener_getPlantNameFromUdpReply(received_MESSAGGE);
                        response.isRouter = isRouter;

                        udpClient.Close();
                        return response;
                    }
                    catch (SocketException socketExc)
                    {
                        // an exception is thrown (and caught here) if no answer is 
                        // received within the timeframe specified, or on any other socket error
                        Timeout_Uscito = true;
                        // Any SocketException ends the loop, whatever its code; only TimedOut is
                        // logged.
                        if (socketExc.SocketErrorCode == SocketError.TimedOut)
                        {

                            if (response_arrivata == false)
                            {
                                Console.WriteLine("UDP RX Timeout Exceed with no answer.");

                            }
                            else
                            {
                                Console.WriteLine("UDP RX. Stopping waiting further answers.");
                            }

                        }
                    }
                } while (!Timeout_Uscito);
            }
            catch (Exception)
            {

            }
            udpClient.Close();
            return null;
        }


        //*************************************************************************************
        // IOT CLOUD
        //*************************************************************************************
        public static bool SaveIOTCloudData(deviceInfoIOT deviceInfoIOT)
        {
            if (deviceInfoIOT == null)
            {
                return false;
            }


            // The record is the MAC without colons, SSID, password and mesh ID joined by '|'; a
            // field that contains '|' would shift the fields after it.
            string data = deviceInfoIOT.RNMac.Replace(":", "") + "|" +
                        deviceInfoIOT.Ssid + "|" +
                        deviceInfoIOT.Pwd + "|" +
                        deviceInfoIOT.MeshID;

            data = EldaDex.generateEncryptedData(data);


            Dictionary<string, string> infoIOT = new Dictionary<string, string>();
            infoIOT.Add("meshdata", data);

            string impianto = "";


            try
            {
                // The impianto argument is empty, so the request is not tied to any plant.
                string result = GlobalValues.sendGetMessageToServer(infoIOT,
                                                                    impianto,
                                                                    GlobalValues.remoteImpiantiIOTSave,
                                                                    0);

                if (result != "")
                {
                    Dictionary<string, string> response = JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                    // Both "ok" and "ok_overwritten" count as saved; only then is mustSendToCloud
                    // cleared, so a failed save leaves it set for a later retry. A reply without a
                    // "result" key throws and is caught below as a failure.
                    if (response["result"] == "ok" || response["result"] == "ok_overwritten")
                    {
                        deviceInfoIOT.mustSendToCloud = false;
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // succede se il server non è raggiungibile
            }

            return false;
        }

        //*************************************************************************************
        public static deviceInfoIOT GetIOTCloudData(string MACAddress)
        {

            if (MACAddress == null || MACAddress == "")
            {
                return null;
            }

            // The wait indicator shown here is hidden on every path: before decoding on success,
            // and at the end on every failure.
            GlobalValues.ShowWait("Attendere prego...");


            Dictionary<string, string> infoIOT = new Dictionary<string, string>();
            infoIOT.Add("macaddress2", MACAddress);

            string impianto = "";
            try
            {
                string result = GlobalValues.sendGetMessageToServer(infoIOT,
                                                                    impianto,
                                                                    GlobalValues.remoteImpiantiIOTRead,
                                                                    0);

                if (result != "")
                {
                    Dictionary<string, string> response = JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                    if (response != null && response["result" ] == "ok")
                    {
                        GlobalValues.HideWait();

                        // The "data" value goes through decipherData, the reverse of
                        // generateEncryptedData, and must then be a JSON object with the keys
                        // meshid, ssid, password and macaddress; a missing key throws and the
                        // method returns null.
                        string data = decipherData(response["data" ]);

                        Dictionary<string, string> result_data = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);


                        if (result_data != null)
                        {
                            deviceInfoIOT device = new deviceInfoIOT();
                            
                            device.MeshID = result_data["meshid"];
                            device.Ssid = result_data["ssid"];
                            device.Pwd = result_data["password"];
                            // Credentials found in the cloud are marked as having a router.
                            device.HasRouter = true;
                            device.RNMac = result_data["macaddress"];

                            return device;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // succede se il server non è raggiungibile
            }

            GlobalValues.HideWait();
            return null;
        }
        //*************************************************************************************
        public void OpenIOTCheck(string ip_address, string MACAddress, string impianto, LantaTec.iOnIOTIpAddressListener listener)
        {

            IPAddress_Check = ip_address;
            MACAddress_Check = MACAddress;
            Impianto_Check = impianto;
            // Clears any cookie from an earlier check, so OpenIOTConnect always builds a new one.
            Cookie_Check = null;
            IOTListener = listener;

            var profiles = Microsoft.Maui.Networking.Connectivity.ConnectionProfiles;
            // Without Wi-Fi no local probe is tried, and resolution goes straight to the gateway
            // search or remote path.
            if (!profiles.Contains(ConnectionProfile.WiFi))
            {
                OpenIOT();
            }
            else
            {

                if (ip_address != null && ip_address != "")
                {
                    // Runs on its own thread because ConnectEvent and later steps block.
                    var serverThread = new Thread(() =>
                    {
                        if (!ConnectEvent(ip_address, 4000))
                        {
                            Console.WriteLine("ERRORE");
                            OpenIOT();
                        }
                        else
                        {
                            Console.WriteLine("CONNECTED");
                            EnableCheckMuto(false);

                            // Removing before adding keeps one subscription when this runs more
                            // than once on the same instance.
                            dominaPlus.MessageReceived_iot_GetMeshNodesNumber -= myMessageReceived_iot_GetMeshNodesNumber;
                            dominaPlus.MessageReceived_iot_GetMeshNodesNumber += myMessageReceived_iot_GetMeshNodesNumber;

                            // The request is sent and its reply is handled by
                            // myMessageReceived_iot_GetMeshNodesNumber; the timer below is the
                            // fallback when no reply comes within 2 s.
                            CallEvent(dominaPlus.CreateMessage_IOT_GetMeshNodesNumber());



                            timerConnect_Check = new System.Timers.Timer();
                            timerConnect_Check.Interval = 2000;

                            timerConnect_Check.Elapsed += timerGetCloudParameters_Enlapsed;
                            timerConnect_Check.Start();
                        }
                    }
                    );
                    serverThread.Start();
                }
                else
                {
                    OpenIOT();
                }
            }
        }
        protected void timerGetCloudParameters_Enlapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            timerConnect_Check.Stop();
            // No reply in time means the probed address is not used, and full resolution runs
            // through OpenIOT.
            OpenIOT();
        }

        private void myMessageReceived_iot_GetMeshNodesNumber(object sender, AVEDominaPlus.EventArgs_MessageReceived_iot_GetMeshNodesNumber e)
        {
            timerConnect_Check.Stop();

            if (IOTListener == null)
            {
                OpenIOTConnect();
            }
            else
            {
                // A reply proves the probed address answers locally, so it is reported with the
                // remote flag false.
                IOTListener.onIdentifyIPAddress(IPAddress_Check, false);
            }
        }




        //--------------------------------------------------------------------------
        public void OpenIOT()
        {
            // Any probe connection is dropped before resolving, since the rest of the work
            // connects elsewhere or hands off to the listener.
            Disconnect();
            bool REMOTE = false;
            if (Impianto_Check == null)
            {
                // For a local plant the address counts as an access point only if it equals the
                // configured direct address, and an address book entry with the same MAC overrides
                // that with the inverse of its HasRouter flag.
                bool isAccessPoint = (IPAddress_Check == EldaDexAPIPAddress);

                if (isAccessPoint == true)
                {
                    List<deviceInfoIOT> list = AddressBookManager.GetIOTBook();

                    if (list.Any(x => x.RNMac == MACAddress_Check))
                    {
                        isAccessPoint = !list.First(x => x.RNMac == MACAddress_Check).HasRouter;
                    }
                }

                if (isAccessPoint == true)
                {
                    Console.WriteLine("AP");
                }
                else
                {
                    //prova ad individuare il Gateway
                    UDPReponse gateway = EldaDex.findImpianto(MACAddress_Check);

                   
                    if (gateway != null)
                    {
                        IPAddress_Check = gateway.ip_address;
                        SaveAddressImpianto(MACAddress_Check, IPAddress_Check);
                    }
                    else
                    {
                        // With no gateway found, the address is set to an empty string and still
                        // passed on.
                        IPAddress_Check = "";
                    }
                }
            }
            else
            {
                REMOTE = true;
                // A non-null plant is always reached through the remote host, whatever the local
                // probe gave.
                IPAddress_Check = GlobalValues.connectionHost;
            }

            if(IOTListener == null)
            {
                OpenIOTConnect();
            }
            else
            {
             
                IOTListener.onIdentifyIPAddress(IPAddress_Check, REMOTE);
            }
        }

        public void OpenIOTConnect()
        {
            Disconnect();

            if (Impianto_Check != null)
            {
                // For a remote plant the cookie comes from ConnectionSupport.getCookie for a
                // device of type 3 with this plant name; for a local one it starts empty.
                deviceInfo info = new deviceInfo();
                info.type = 3;
                info.Impianto = Impianto_Check;

                Cookie_Check = ConnectionSupport.getCookie(info, false);
            }
            else
            {
                Cookie_Check = new System.Net.CookieContainer();
            }

            ConnectionSupport.doConnectLocale(IPAddress_Check, Cookie_Check, GlobalValues.mainVC);
            // Hides the wait indicator that GetIOTCloudData or the callers may have shown.
            GlobalValues.HideWait();
        }
    
        //-----------------------------------------------------------------
        private void SaveAddressImpianto(string RNMacAddress, string IPAddress)
        {
            // Runs on the UI thread. Every address book entry whose RNMac matches is updated, and
            // the book is saved only when at least one matched.
            GlobalValues.mainVC.RunOnUiThread(() =>
            {
                bool found = false;

                List<deviceInfoIOT> list = AddressBookManager.GetIOTBook();

                foreach (deviceInfoIOT device in list)
                {
                    if (device.RNMac == RNMacAddress)
                    {
                        device.IpAddress = IPAddress;
                        found = true;
                    }
                }


                if (found == true)
                {
                    AddressBookManager.SaveIOTBook(list);
                }
            });
        }


        //*************************************************************************
        // UTILITY
        //*************************************************************************
        public static string generateEncryptedData(string data)
        {
            string result = "";

            // Each character's code is raised by one, then the text is turned to UTF-8 and Base64.
            // For example, "ab" becomes "bc", which becomes "YmM=".
            for (int i = 0; i < data.Length; i++)
            {
                int value = data[i];

                string newchar = ((char)(value + 1)).ToString();

                result = result + newchar;
            }

            result = Base64Encode(result);
            return result;
        }

        public static string decipherData(string data)
        {
            string result = "";

            // Lowers each character code by one after Base64 decoding, undoing
            // generateEncryptedData; input that is not valid Base64 throws FormatException.
            string deciphredData = Base64Decode(data);

            for (int i = 0; i < deciphredData.Length; i++)
            {
                int value = deciphredData[i];
                string newchar = ((char)(value - 1)).ToString();

                result = result + newchar;
            }

            return result;
        }


        //*************************************************************************
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

            return System.Convert.ToBase64String(plainTextBytes);

        }

        //*************************************************************************
        public static string Base64Decode(string base64EncodedData)
        {
            byte[] data = Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(data);

        }

        //*************************************************************************
        private void ErroreDisplay(string message)
        {
            // Shows a modal alert on the UI thread; the OK button only closes it.
            GlobalValues.mainVC.RunOnUiThread(() =>
            {
                Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.AlertDialogTheme);

                builder.SetTitle("Attenzione");
                builder.SetMessage(message);

                builder.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    return;
                });
                builder.Show();
            });
        }

    }

    //----------------------------------------------------------
    public class EventArgs_SocketMuto : EventArgs
    {
        /// <summary>
        /// Subscribers should not rely on this field, because ListenForTCPPackets raises the event
        /// with null arguments.
        /// </summary>
        public bool result;
    }
}
