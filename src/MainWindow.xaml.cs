/*
 * Runs a Modbus TCP slave simulator inside a WPF window. Four observable collections hold coils,
 * discrete inputs, input registers and holding registers; they are bound to list controls and
 * filled either from a JSON file beside the executable or with generated defaults. The start
 * button opens a TcpListener, a background loop accepts clients, and each client task cuts its
 * byte stream into frames for ProcessModbusRequest. ProcessModbusRequest dispatches on the
 * function code to a read or write handler, and the reply is written back to the client. Handlers
 * run off the UI thread, so every read or change of a collection goes through Dispatcher.Invoke,
 * and AddLog marshals to the UI the same way.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ModbusSimulator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created anew by BtnStart_Click on each start. Stopping or closing the window calls Stop
        /// on it, which ends the pending accept in AcceptClients.
        /// </summary>
        private TcpListener? _server;
        /// <summary>
        /// A new source is made per start. Its token is shared by AcceptClients and every
        /// HandleClient task, so one Cancel reaches all of them.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Read and written only by BtnStart_Click on the UI thread; it decides whether the button
        /// starts or stops the server.
        /// </summary>
        private bool _isRunning;

        // Configuration file path
        private string ConfigPath => System.IO.Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "simulator_config.json");

        // 四个完全独立的点位集合
        private ObservableCollection<CoilData> _coils = new ObservableCollection<CoilData>();
        /// <summary>
        /// Discrete inputs reuse CoilData but are only read by the Modbus side; no handler here
        /// writes to this collection.
        /// </summary>
        private ObservableCollection<CoilData> _discreteInputs = new ObservableCollection<CoilData>();
        /// <summary>
        /// Only ReadInputRegisters touches this collection from the network side, so clients can
        /// read it but never change it.
        /// </summary>
        private ObservableCollection<RegisterData> _inputRegisters = new ObservableCollection<RegisterData>();
        /// <summary>
        /// The only register collection that clients can change, through function codes 0x06 and
        /// 0x10; function code 0x03 reads it.
        /// </summary>
        private ObservableCollection<RegisterData> _holdingRegisters = new ObservableCollection<RegisterData>();

        /// <summary>
        /// Addresses in the collections need not be unique or contiguous: every lookup uses
        /// FirstOrDefault, so the first entry with a matching address wins, and an absent address
        /// reads as false or 0.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The lists are bound before anything is loaded, so every point added by LoadConfig or
            // InitializeDefaultData appears through the collections' change notifications.
            coilsList.ItemsSource = _coils;
            discreteInputsList.ItemsSource = _discreteInputs;
            inputRegistersList.ItemsSource = _inputRegisters;
            holdingRegistersList.ItemsSource = _holdingRegisters;

            // 尝试加载配置，成功则跳过默认生成
            if (!LoadConfig())
            {
                // This path is also taken when the file is missing or fails to parse. The count is
                // fixed at 20 here rather than read from txtPointCount.
                InitializeDefaultData(20);
            }
        }

        private int GetPointCount()
        {
            // Non-numeric, zero or negative text falls back to 20; for example "abc" or "0" give
            // 20 and "5" gives 5. No upper bound is applied.
            if (int.TryParse(txtPointCount.Text, out int n) && n > 0) return n;
            return 20;
        }

        /// <summary>
        /// Appends count points with addresses 0..count-1 to each collection and does not clear
        /// what is already there. With count 3: coils false,false,false; discrete inputs
        /// true,false,true; input registers 0,10,20; holding registers 100,105,110. The ushort
        /// casts wrap for large counts; for example i = 6554 gives 65540, which becomes 4.
        /// </summary>
        private void InitializeDefaultData(int count)
        {
            for (int i = 0; i < count; i++)
            {
                _coils.Add(new CoilData { Address = i, Value = false });
            }
            for (int i = 0; i < count; i++)
            {
                _discreteInputs.Add(new CoilData { Address = i, Value = i % 2 == 0 });
            }
            for (int i = 0; i < count; i++)
            {
                _inputRegisters.Add(new RegisterData { Address = i, Value = (ushort)(i * 10) });
            }
            for (int i = 0; i < count; i++)
            {
                _holdingRegisters.Add(new RegisterData { Address = i, Value = (ushort)(100 + i * 5) });
            }

            // When called from the constructor, Dispatcher.Invoke is already on the UI thread and
            // runs the log insert inline.
            AddLog($"已初始化 {count} 个默认点位 (0x/1x/3x/4x)");
        }

        // 从 simulator_config.json 读取配置，填充四个独立点位集合
        // 格式：coils / discreteInputs / inputRegisters / holdingRegisters
        // 返回 true 表示配置加载成功
        private bool LoadConfig()
        {
            try
            {
                // Returns true only when the file exists and deserializes to a non-null object.
                // Loaded points are appended to the collections, not swapped in.
                if (System.IO.File.Exists(ConfigPath))
                {
                    var json = System.IO.File.ReadAllText(ConfigPath);
                    // Read, parse and type errors from a malformed file are caught below and lead
                    // to a false return.
                    var cfg = JsonSerializer.Deserialize<SimulatorConfig>(json);
                    if (cfg != null)
                    {
                        txtIP.Text = cfg.IP;
                        txtPort.Text = cfg.Port.ToString();
                        // The stored point count only feeds GetPointCount for later batch adds and
                        // saves; it does not size the loaded collections.
                        txtPointCount.Text = cfg.DefaultPointCount.ToString();

                        // Points keep their stored addresses and file order, so gaps or duplicate
                        // addresses in the file are kept as they are.
                        foreach (var c in cfg.Coils) _coils.Add(c);
                        foreach (var d in cfg.DiscreteInputs) _discreteInputs.Add(d);
                        foreach (var ir in cfg.InputRegisters) _inputRegisters.Add(ir);
                        foreach (var hr in cfg.HoldingRegisters) _holdingRegisters.Add(hr);

                        AddLog($"已加载配置: {cfg.Coils.Count}线圈/{cfg.DiscreteInputs.Count}离散输入/{cfg.InputRegisters.Count}输入寄存器/{cfg.HoldingRegisters.Count}保持寄存器");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog($"加载配置失败: {ex.Message}，使用默认配置");
            }
            return false;
        }

        // 将当前配置写回 simulator_config.json
        private void SaveConfig()
        {
            try
            {
                // A port that does not parse is saved as 502. The IP text is saved exactly as
                // typed. ToList hands the serializer list snapshots of the current collection
                // contents.
                var cfg = new SimulatorConfig
                {
                    IP = txtIP.Text,
                    Port = int.TryParse(txtPort.Text, out int p) ? p : 502,
                    DefaultPointCount = GetPointCount(),
                    Coils = _coils.ToList(),
                    DiscreteInputs = _discreteInputs.ToList(),
                    InputRegisters = _inputRegisters.ToList(),
                    HoldingRegisters = _holdingRegisters.ToList()
                };

                // The indented output keeps the file readable by hand. WriteAllText replaces any
                // existing file.
                var json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                System.IO.File.WriteAllText(ConfigPath, json);
                AddLog($"配置已保存: {cfg.Coils.Count}线圈/{cfg.DiscreteInputs.Count}离散输入/{cfg.InputRegisters.Count}输入寄存器/{cfg.HoldingRegisters.Count}保持寄存器 → simulator_config.json");
                // Reached only after the write succeeds; any failure above goes to the catch
                // block, which shows an error dialog instead.
                MessageBox.Show(
                    $"配置已保存！\n线圈:{cfg.Coils.Count} 离散输入:{cfg.DiscreteInputs.Count}\n输入寄存器:{cfg.InputRegisters.Count} 保持寄存器:{cfg.HoldingRegisters.Count}",
                    "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AddLog($"保存配置失败: {ex.Message}");
                MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AddLog(string message)
        {
            // Invoke blocks the calling network thread until the entry is inserted, so AddLog can
            // be called from any thread. Newest entries go to index 0, and once a 1001st entry
            // arrives the last (oldest) one is dropped, holding the list at 1000.
            Dispatcher.Invoke(() =>
            {
                lstLog.Items.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
                if (lstLog.Items.Count > 1000)
                    lstLog.Items.RemoveAt(lstLog.Items.Count - 1);
            });
        }

        /// <summary>
        /// Toggles the server based on _isRunning. Nothing in this method is awaited, so it runs
        /// straight through on the UI thread.
        /// </summary>
        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            if (_isRunning)
            {
                // Cancelling ends the accept loop and the read loops of connected clients; Stop
                // closes the listening socket. Open client sockets are closed by their own
                // HandleClient tasks once they see the cancellation.
                _cts?.Cancel();
                _server?.Stop();
                _isRunning = false;
                btnStart.Content = "⚡ 启动服务";
                txtStatus.Text = "已停止";
                // The same colour is used for the status text and the LED in the stopped state.
                txtStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(241, 76, 76));
                statusLed.Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(241, 76, 76));
                AddLog("服务器已停止");
            }
            else
            {
                try
                {
                    string ip = txtIP.Text;
                    // int.Parse, IPAddress.Parse and Start throw on bad text or an unavailable
                    // port. _isRunning is set only after Start succeeds, so a failed start leaves
                    // the button in its start state and the catch reports the error.
                    int port = int.Parse(txtPort.Text);

                    _cts = new CancellationTokenSource();
                    _server = new TcpListener(IPAddress.Parse(ip), port);
                    _server.Start();
                    _isRunning = true;
                    btnStart.Content = "⚡ 停止服务";
                    txtStatus.Text = "运行中";
                    txtStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(137, 209, 133));
                    statusLed.Fill = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(137, 209, 133));
                    AddLog($"服务器已启动: {ip}:{port}");

                    // The accept loop runs on the thread pool. Its task is discarded, so nothing
                    // here observes its exceptions, and AcceptClients catches its own.
                    _ = Task.Run(() => AcceptClients(_cts.Token));
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"启动失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    AddLog($"启动失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Loops until cancellation or until _server is null. Each accepted client is served by its
        /// own task, so several clients can be handled at once.
        /// </summary>
        private async Task AcceptClients(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _server != null)
            {
                try
                {
                    // Passing the token makes a cancel end the pending accept with
                    // OperationCanceledException, which breaks the loop. Other accept errors are
                    // logged and the loop tries again.
                    var client = await _server.AcceptTcpClientAsync(token);
                    AddLog($"客户端连接: {((IPEndPoint)client.Client.RemoteEndPoint!).Address}");
                    // Concurrent clients all reach the shared collections only through
                    // Dispatcher.Invoke inside the handlers.
                    _ = Task.Run(() => HandleClient(client, token), token);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    AddLog($"接受客户端异常: {ex.Message}");
                }
            }
        }

        private async Task HandleClient(TcpClient client, CancellationToken token)
        {
            // Captured before the loop so the log lines in catch and finally can name the peer
            // after the socket is closed.
            var endPoint = (IPEndPoint)client.Client.RemoteEndPoint!;

            try
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 5000;

                // 260 bytes is the largest Modbus TCP frame (7-byte MBAP + 253-byte PDU). Reads
                // are gathered in it and each whole frame is handed to ProcessModbusRequest.
                byte[] buffer = new byte[260];
                int buffered = 0;

                while (!token.IsCancellationRequested && client.Connected)
                {
                    // Reads fill only the free tail after the bytes already held. A zero-byte read
                    // means the peer closed the connection and ends the loop.
                    int bytesRead = await stream.ReadAsync(buffer, buffered, buffer.Length - buffered, token);
                    if (bytesRead == 0) break;
                    buffered += bytesRead;

                    // The MBAP length (bytes 4-5) counts the bytes after it, so a frame is
                    // 6 + length bytes. A partial frame waits for the next read; the bytes after
                    // a frame are kept for the next one.
                    int frameLength;
                    // Example: 20 bytes buffered whose bytes 4-5 are 00 06 give a 12-byte frame.
                    // That frame is processed, the other 8 bytes move to the front, and the
                    // condition is tested again on them.
                    while (buffered >= 6 && buffered >= (frameLength = 6 + ((buffer[4] << 8) | buffer[5])))
                    {
                        // A null reply, for frames under 8 bytes, sends nothing, but the frame is
                        // still consumed below.
                        byte[]? response = ProcessModbusRequest(buffer, frameLength);
                        if (response != null && response.Length > 0)
                        {
                            await stream.WriteAsync(response, 0, response.Length, token);
                        }
                        buffered -= frameLength;
                        // Moving the leftover bytes to index 0 keeps the next frame's length field
                        // at bytes 4-5, where the loop condition reads it.
                        Array.Copy(buffer, frameLength, buffer, 0, buffered);
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation, socket errors and peer resets all end here. The finally block
                // always closes the client, so an error disconnect logs two lines.
                AddLog($"客户端 {endPoint} 断开: {ex.Message}");
            }
            finally
            {
                client.Close();
                AddLog($"客户端 {endPoint} 已断开");
            }
        }

        /// <summary>
        /// length is the whole frame including the MBAP header. The result is null only for frames
        /// under 8 bytes; any other frame gets either a normal reply or an exception frame.
        /// </summary>
        private byte[]? ProcessModbusRequest(byte[] request, int length)
        {
            // A Modbus TCP frame needs the 7-byte MBAP header plus the function code before
            // anything can be parsed; shorter frames get no reply at all, not even an exception
            // frame.
            if (length < 8) return null;

            // MBAP layout: bytes 0-1 transaction id and 2-3 protocol id are echoed back unchanged,
            // bytes 4-5 (length) frame the request in HandleClient, byte 6 is the unit id and
            // byte 7 the function code.
            ushort transId = (ushort)((request[0] << 8) | request[1]);
            ushort protoId = (ushort)((request[2] << 8) | request[3]);
            byte unitId = request[6];
            // The unit id is echoed into every reply but never compared, so requests for any unit
            // id are answered.
            byte functionCode = request[7];

            AddLog($"收到请求: 功能码={functionCode}");

            try
            {
                // Function codes 1 to 6, 15 and 16 are handled; any other code gets exception code
                // 1 under the code it was sent with.
                switch (functionCode)
                {
                    case 0x01: return ReadCoils(request, length, transId, protoId, unitId);
                    case 0x02: return ReadDiscreteInputs(request, length, transId, protoId, unitId);
                    case 0x03: return ReadHoldingRegisters(request, length, transId, protoId, unitId);
                    case 0x04: return ReadInputRegisters(request, length, transId, protoId, unitId);
                    case 0x05: return WriteSingleCoil(request, length, transId, protoId, unitId);
                    case 0x06: return WriteSingleRegister(request, length, transId, protoId, unitId);
                    case 0x0F: return WriteMultipleCoils(request, length, transId, protoId, unitId);
                    case 0x10: return WriteMultipleRegisters(request, length, transId, protoId, unitId);
                    default:
                        AddLog($"不支持的功能码: {functionCode}");
                        return CreateExceptionResponse(transId, protoId, unitId, functionCode, 0x01);
                }
            }
            catch (Exception ex)
            {
                AddLog($"处理请求异常: {ex.Message}");
                // Any exception thrown inside a handler becomes exception code 4 under the
                // request's function code, so the client still gets a reply.
                return CreateExceptionResponse(transId, protoId, unitId, functionCode, 0x04);
            }
        }

        /// <summary>
        /// Quantity outside 1..2000 (or a frame under 12 bytes) gives exception code 3; a range
        /// past address 65535 gives code 2. For example, address 65530 with quantity 10 reaches
        /// 65540 &gt; 65536. Quantity 10 needs (10+7)/8 = 2 data bytes, so the reply is 11 bytes
        /// long with MBAP length 5.
        /// </summary>
        private byte[] ReadCoils(byte[] request, int length, ushort transId, ushort protoId, byte unitId)
        {
            ushort address = (ushort)((request[8] << 8) | request[9]);
            ushort quantity = (ushort)((request[10] << 8) | request[11]);

            AddLog($"  读取线圈: 地址={address}, 数量={quantity}");

            if (length < 12 || quantity < 1 || quantity > 2000)
                return CreateExceptionResponse(transId, protoId, unitId, 0x01, 0x03);
            if (address + quantity > 0x10000)
                return CreateExceptionResponse(transId, protoId, unitId, 0x01, 0x02);

            byte[] response = new byte[9 + (quantity + 7) / 8];
            response[0] = (byte)(transId >> 8);
            response[1] = (byte)(transId & 0xFF);
            response[2] = (byte)(protoId >> 8);
            response[3] = (byte)(protoId & 0xFF);
            response[4] = 0;
            response[5] = (byte)(3 + (quantity + 7) / 8);
            response[6] = unitId;
            response[7] = 0x01;
            response[8] = (byte)((quantity + 7) / 8);

            // Coil i is packed least-significant-bit first into byte 9 + i/8 at bit i%8; coil 9,
            // for example, lands in byte 10, bit 1. Addresses with no entry leave their bit at 0.
            for (int i = 0; i < quantity; i++)
            {
                int addr = address + i;
                bool value = false;
                Dispatcher.Invoke(() =>
                {
                    var coil = _coils.FirstOrDefault(c => c.Address == addr);
                    value = coil?.Value ?? false;
                });
                if (value) response[9 + (i / 8)] |= (byte)(1 << (i % 8));
            }

            return response;
        }

        /// <summary>
        /// Same checks, limits and bit packing as ReadCoils, but with function code 2 and reading
        /// _discreteInputs.
        /// </summary>
        private byte[] ReadDiscreteInputs(byte[] request, int length, ushort transId, ushort protoId, byte unitId)
        {
            ushort address = (ushort)((request[8] << 8) | request[9]);
            ushort quantity = (ushort)((request[10] << 8) | request[11]);

            AddLog($"  读取离散输入: 地址={address}, 数量={quantity}");

            if (length < 12 || quantity < 1 || quantity > 2000)
                return CreateExceptionResponse(transId, protoId, unitId, 0x02, 0x03);
            if (address + quantity > 0x10000)
                return CreateExceptionResponse(transId, protoId, unitId, 0x02, 0x02);

            byte[] response = new byte[9 + (quantity + 7) / 8];
            response[0] = (byte)(transId >> 8);
            response[1] = (byte)(transId & 0xFF);
            response[2] = (byte)(protoId >> 8);
            response[3] = (byte)(protoId & 0xFF);
            response[4] = 0;
            response[5] = (byte)(3 + (quantity + 7) / 8);
            response[6] = unitId;
            response[7] = 0x02;
            response[8] = (byte)((quantity + 7) / 8);

            for (int i = 0; i < quantity; i++)
            {
                int addr = address + i;
                bool value = false;
                Dispatcher.Invoke(() =>
                {
                    var di = _discreteInputs.FirstOrDefault(d => d.Address == addr);
                    value = di?.Value ?? false;
                });
                if (value) response[9 + (i / 8)] |= (byte)(1 << (i % 8));
            }

            return response;
        }

        /// <summary>
        /// Quantity is limited to 1..125, so the data part stays within 250 bytes. Each register is
        /// written big-endian; quantity 2 with values 100 and 300 gives data 00 64 01 2C, byte
        /// count 4, MBAP length 7 and a 13-byte reply.
        /// </summary>
        private byte[] ReadHoldingRegisters(byte[] request, int length, ushort transId, ushort protoId, byte unitId)
        {
            ushort address = (ushort)((request[8] << 8) | request[9]);
            ushort quantity = (ushort)((request[10] << 8) | request[11]);

            AddLog($"  读取保持寄存器: 地址={address}, 数量={quantity}");

            if (length < 12 || quantity < 1 || quantity > 125)
                return CreateExceptionResponse(transId, protoId, unitId, 0x03, 0x03);
            if (address + quantity > 0x10000)
                return CreateExceptionResponse(transId, protoId, unitId, 0x03, 0x02);

            byte[] response = new byte[9 + quantity * 2];
            response[0] = (byte)(transId >> 8);
            response[1] = (byte)(transId & 0xFF);
            response[2] = (byte)(protoId >> 8);
            response[3] = (byte)(protoId & 0xFF);
            response[4] = 0;
            response[5] = (byte)(3 + quantity * 2);
            response[6] = unitId;
            response[7] = 0x03;
            response[8] = (byte)(quantity * 2);

            for (int i = 0; i < quantity; i++)
            {
                int addr = address + i;
                ushort value = 0;
                Dispatcher.Invoke(() =>
                {
                    var reg = _holdingRegisters.FirstOrDefault(r => r.Address == addr);
                    value = reg?.Value ?? 0;
                });
                response[9 + i * 2] = (byte)(value >> 8);
                response[10 + i * 2] = (byte)(value & 0xFF);
            }

            return response;
        }

        /// <summary>
        /// Same layout and limits as ReadHoldingRegisters, but with function code 4 and reading
        /// _inputRegisters.
        /// </summary>
        private byte[] ReadInputRegisters(byte[] request, int length, ushort transId, ushort protoId, byte unitId)
        {
            ushort address = (ushort)((request[8] << 8) | request[9]);
            ushort quantity = (ushort)((request[10] << 8) | request[11]);

            AddLog($"  读取输入寄存器: 地址={address}, 数量={quantity}");

            if (length < 12 || quantity < 1 || quantity > 125)
                return CreateExceptionResponse(transId, protoId, unitId, 0x04, 0x03);
            if (address + quantity > 0x10000)
                return CreateExceptionResponse(transId, protoId, unitId, 0x04, 0x02);

            byte[] response = new byte[9 + quantity * 2];
            response[0] = (byte)(transId >> 8);
            response[1] = (byte)(transId & 0xFF);
            response[2] = (byte)(protoId >> 8);
            response[3] = (byte)(protoId & 0xFF);
            response[4] = 0;
            response[5] = (byte)(3 + quantity * 2);
            response[6] = unitId;
            response[7] = 0x04;
            response[8] = (byte)(quantity * 2);

            for (int i = 0; i < quantity; i++)
            {
                int addr = address + i;
                ushort value = 0;
                Dispatcher.Invoke(() =>
                {
                    var reg = _inputRegisters.FirstOrDefault(r => r.Address == addr);
                    value = reg?.Value ?? 0;
                });
                response[9 + i * 2] = (byte)(value >> 8);
                response[10 + i * 2] = (byte)(value & 0xFF);
            }

            return response;
        }

        /// <summary>
        /// Only the value 0xFF00 sets the coil true; every other value, 0x0000 included, writes
        /// false rather than producing an exception. An address with no entry gets a new point
        /// appended. The reply echoes the first 12 request bytes: header, function code, address
        /// and value.
        /// </summary>
        private byte[] WriteSingleCoil(byte[] request, int length, ushort transId, ushort protoId, byte unitId)
        {
            ushort address = (ushort)((request[8] << 8) | request[9]);
            ushort value = (ushort)((request[10] << 8) | request[11]);

            AddLog($"  写单个线圈: 地址={address}, 值={(value == 0xFF00 ? "true" : "false")}");

            if (length < 12)
                return CreateExceptionResponse(transId, protoId, unitId, 0x05, 0x03);

            Dispatcher.Invoke(() =>
            {
                var coil = _coils.FirstOrDefault(c => c.Address == address);
                if (coil != null)
                {
                    coil.Value = value == 0xFF00;
                    // Removing and reinserting the item at the same index raises collection-change
                    // notifications, which make the bound list redraw that row.
                    int idx = _coils.IndexOf(coil);
                    _coils.RemoveAt(idx);
                    _coils.Insert(idx, coil);
                }
                else
                {
                    _coils.Add(new CoilData { Address = address, Value = value == 0xFF00 });
                }
            });

            byte[] response = new byte[12];
            Array.Copy(request, 0, response, 0, 12);
            return response;
        }

        /// <summary>
        /// Accepts any 16-bit value for the register. It follows the same create-or-update steps
        /// and echoed 12-byte reply as WriteSingleCoil, working on _holdingRegisters.
        /// </summary>
        private byte[] WriteSingleRegister(byte[] request, int length, ushort transId, ushort protoId, byte unitId)
        {
            ushort address = (ushort)((request[8] << 8) | request[9]);
            ushort value = (ushort)((request[10] << 8) | request[11]);

            AddLog($"  写单个寄存器: 地址={address}, 值={value}");

            if (length < 12)
                return CreateExceptionResponse(transId, protoId, unitId, 0x06, 0x03);

            Dispatcher.Invoke(() =>
            {
                var reg = _holdingRegisters.FirstOrDefault(r => r.Address == address);
                if (reg != null)
                {
                    reg.Value = value;
                    int idx = _holdingRegisters.IndexOf(reg);
                    _holdingRegisters.RemoveAt(idx);
                    _holdingRegisters.Insert(idx, reg);
                }
                else
                {
                    _holdingRegisters.Add(new RegisterData { Address = address, Value = value });
                }
            });

            byte[] response = new byte[12];
            Array.Copy(request, 0, response, 0, 12);
            return response;
        }

        /// <summary>
        /// The byte count must equal (quantity+7)/8; for example quantity 10 needs 2 bytes. The
        /// frame must be at least 13 + byteCount long, and quantity may not exceed 1968; a failed
        /// check gives code 3.
        /// </summary>
        private byte[] WriteMultipleCoils(byte[] request, int length, ushort transId, ushort protoId, byte unitId)
        {
            ushort address = (ushort)((request[8] << 8) | request[9]);
            ushort quantity = (ushort)((request[10] << 8) | request[11]);
            byte byteCount = request[12];

            AddLog($"  写多个线圈: 地址={address}, 数量={quantity}");

            if (length < 13 || quantity < 1 || quantity > 1968
                || byteCount != (quantity + 7) / 8 || length < 13 + byteCount)
                return CreateExceptionResponse(transId, protoId, unitId, 0x0F, 0x03);
            if (address + quantity > 0x10000)
                return CreateExceptionResponse(transId, protoId, unitId, 0x0F, 0x02);

            // All coils of one request are written inside a single Invoke, so the UI sees the
            // whole update at once. Bits are unpacked from byte 13 onward in the same LSB-first
            // order as ReadCoils.
            Dispatcher.Invoke(() =>
            {
                for (int i = 0; i < quantity; i++)
                {
                    bool value = (request[13 + (i / 8)] & (1 << (i % 8))) != 0;
                    int addr = address + i;
                    var coil = _coils.FirstOrDefault(c => c.Address == addr);
                    if (coil != null)
                    {
                        coil.Value = value;
                        int idx = _coils.IndexOf(coil);
                        _coils.RemoveAt(idx);
                        _coils.Insert(idx, coil);
                    }
                    else
                    {
                        _coils.Add(new CoilData { Address = addr, Value = value });
                    }
                }
            });

            // The fixed reply has MBAP length 6 (unit id, function code, address, quantity) and
            // echoes the request's address and quantity bytes.
            return new byte[] {
                (byte)(transId >> 8), (byte)(transId & 0xFF),
                (byte)(protoId >> 8), (byte)(protoId & 0xFF),
                0, 6, unitId, 0x0F,
                request[8], request[9], request[10], request[11]
            };
        }

        private byte[] WriteMultipleRegisters(byte[] request, int length, ushort transId, ushort protoId, byte unitId)
        {
            ushort address = (ushort)((request[8] << 8) | request[9]);
            ushort quantity = (ushort)((request[10] << 8) | request[11]);

            byte byteCount = request[12];

            AddLog($"  写多个寄存器: 地址={address}, 数量={quantity}");

            // The byte count must equal quantity * 2, with quantity at most 123; for example
            // quantity 2 needs byteCount 4 and a frame of at least 17 bytes.
            if (length < 13 || quantity < 1 || quantity > 123
                || byteCount != quantity * 2 || length < 13 + byteCount)
                return CreateExceptionResponse(transId, protoId, unitId, 0x10, 0x03);
            if (address + quantity > 0x10000)
                return CreateExceptionResponse(transId, protoId, unitId, 0x10, 0x02);

            Dispatcher.Invoke(() =>
            {
                for (int i = 0; i < quantity; i++)
                {
                    // Each value is read big-endian from byte 13 onward, two bytes per register.
                    ushort value = (ushort)((request[13 + i * 2] << 8) | request[14 + i * 2]);
                    int addr = address + i;
                    var reg = _holdingRegisters.FirstOrDefault(r => r.Address == addr);
                    if (reg != null)
                    {
                        reg.Value = value;
                        int idx = _holdingRegisters.IndexOf(reg);
                        _holdingRegisters.RemoveAt(idx);
                        _holdingRegisters.Insert(idx, reg);
                    }
                    else
                    {
                        _holdingRegisters.Add(new RegisterData { Address = addr, Value = value });
                    }
                }
            });

            return new byte[] {
                (byte)(transId >> 8), (byte)(transId & 0xFF),
                (byte)(protoId >> 8), (byte)(protoId & 0xFF),
                0, 6, unitId, 0x10,
                request[8], request[9], request[10], request[11]
            };
        }

        /// <summary>
        /// Builds a 9-byte frame whose MBAP length 3 covers the unit id, function code and
        /// exception code. The high bit is set on the function code, so 0x03 becomes 0x83. The
        /// codes used here are 1 for unsupported, 2 for address range, 3 for a bad quantity or
        /// length, and 4 for a handler error.
        /// </summary>
        private byte[] CreateExceptionResponse(ushort transId, ushort protoId, byte unitId, byte functionCode, byte exceptionCode)
        {
            return new byte[] {
                (byte)(transId >> 8), (byte)(transId & 0xFF),
                (byte)(protoId >> 8), (byte)(protoId & 0xFF),
                0, 3, unitId, (byte)(functionCode | 0x80), exceptionCode
            };
        }

        /// <summary>
        /// The only caller of SaveConfig in this class; the file is written only when this button
        /// is used.
        /// </summary>
        private void BtnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            SaveConfig();
        }

        // ===== 0x Coil (线圈) =====
        private void AddCoil_Click(object sender, RoutedEventArgs e)
        {
            // The next address is the highest existing one plus 1, or 0 when the list is empty;
            // gaps below the maximum are not filled. With addresses 0, 1 and 5, the new coil gets
            // 6.
            int maxAddr = _coils.Any() ? _coils.Max(c => c.Address) : -1;
            _coils.Add(new CoilData { Address = maxAddr + 1, Value = false });
        }

        private void BatchAddCoil_Click(object sender, RoutedEventArgs e)
        {
            int count = GetPointCount();
            // New addresses continue after the current maximum; with a maximum of 19 and a count
            // of 20 they run from 20 to 39.
            int maxAddr = _coils.Any() ? _coils.Max(c => c.Address) : -1;
            for (int i = 0; i < count; i++)
            {
                _coils.Add(new CoilData { Address = maxAddr + 1 + i, Value = false });
            }
            AddLog($"批量添加 0x线圈: {count}个 (地址{maxAddr + 1}-{maxAddr + count})");
        }

        private void ClearCoils_Click(object sender, RoutedEventArgs e)
        {
            // After clearing, reads return false for every coil until writes add entries again,
            // since writes append any address they don't find.
            _coils.Clear();
        }

        // ===== 1x Discrete Input (离散输入) =====
        private void AddDiscreteInput_Click(object sender, RoutedEventArgs e)
        {
            int maxAddr = _discreteInputs.Any() ? _discreteInputs.Max(d => d.Address) : -1;
            _discreteInputs.Add(new CoilData { Address = maxAddr + 1, Value = false });
        }

        private void BatchAddDiscreteInput_Click(object sender, RoutedEventArgs e)
        {
            int count = GetPointCount();
            int maxAddr = _discreteInputs.Any() ? _discreteInputs.Max(d => d.Address) : -1;
            for (int i = 0; i < count; i++)
            {
                // The comparison makes even absolute addresses true, as InitializeDefaultData
                // does. A start of 20 gives true at 20 and false at 21; a start of 21 gives false
                // at 21 and true at 22.
                _discreteInputs.Add(new CoilData { Address = maxAddr + 1 + i, Value = (maxAddr + 1) % 2 == i % 2 });
            }
            AddLog($"批量添加 1x离散输入: {count}个 (地址{maxAddr + 1}-{maxAddr + count})");
        }

        private void ClearDiscreteInputs_Click(object sender, RoutedEventArgs e)
        {
            // Clients cannot recreate discrete inputs, so after clearing every read returns false
            // until points are added here.
            _discreteInputs.Clear();
        }

        // ===== 3x Input Register (输入寄存器) =====
        private void AddInputRegister_Click(object sender, RoutedEventArgs e)
        {
            int maxAddr = _inputRegisters.Any() ? _inputRegisters.Max(r => r.Address) : -1;
            _inputRegisters.Add(new RegisterData { Address = maxAddr + 1, Value = 0 });
        }

        private void BatchAddInputRegister_Click(object sender, RoutedEventArgs e)
        {
            int count = GetPointCount();
            int maxAddr = _inputRegisters.Any() ? _inputRegisters.Max(r => r.Address) : -1;
            for (int i = 0; i < count; i++)
            {
                // Values follow the batch index, not the address, so each batch starts again at 0,
                // 10, 20 and so on.
                _inputRegisters.Add(new RegisterData { Address = maxAddr + 1 + i, Value = (ushort)(i * 10) });
            }
            AddLog($"批量添加 3x输入寄存器: {count}个 (地址{maxAddr + 1}-{maxAddr + count})");
        }

        private void ClearInputRegisters_Click(object sender, RoutedEventArgs e)
        {
            // Clients cannot write input registers, so after clearing every read returns 0 until
            // points are added here.
            _inputRegisters.Clear();
        }

        // ===== 4x Holding Register (保持寄存器) =====
        private void AddHoldingRegister_Click(object sender, RoutedEventArgs e)
        {
            int maxAddr = _holdingRegisters.Any() ? _holdingRegisters.Max(r => r.Address) : -1;
            _holdingRegisters.Add(new RegisterData { Address = maxAddr + 1, Value = 0 });
        }

        private void BatchAddHoldingRegister_Click(object sender, RoutedEventArgs e)
        {
            int count = GetPointCount();
            int maxAddr = _holdingRegisters.Any() ? _holdingRegisters.Max(r => r.Address) : -1;
            for (int i = 0; i < count; i++)
            {
                // Values follow the batch index, not the address, so each batch starts again at
                // 100, 105, 110 and so on.
                _holdingRegisters.Add(new RegisterData { Address = maxAddr + 1 + i, Value = (ushort)(100 + i * 5) });
            }
            AddLog($"批量添加 4x保持寄存器: {count}个 (地址{maxAddr + 1}-{maxAddr + count})");
        }

        private void ClearHoldingRegisters_Click(object sender, RoutedEventArgs e)
        {
            // After clearing, reads return 0 until a 0x06 or 0x10 write or a button here adds
            // registers again.
            _holdingRegisters.Clear();
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            lstLog.Items.Clear();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling and stopping here lets the accept and client tasks end when the window
            // closes. The configuration is not saved on close.
            _cts?.Cancel();
            _server?.Stop();
            base.OnClosed(e);
        }
    }
}
