/*
 * Drives a command-and-reply conversation with a device over a serial port. PortOpen attaches
 * DataRecievedHandler, which feeds incoming bytes one at a time into RecvBuffer until a whole
 * frame is assembled. The handler then parses the frame with Packet.Analyze and publishes the
 * result through the recieved flag and lastpacket under recvLock. Each command method builds a
 * Packet, SendData frames and writes it, and SendAndRecvData polls the shared flag until a reply
 * with the expected command arrives, ten seconds pass or Stop is called. CommandGetAllData pages
 * through log blocks and decodes fixed-layout records into timestamped LogData values.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;

namespace rae2_reader
{
    public delegate void AddOutputWindowDelegate(string message);
    public delegate void RecvDispatcherEventDelegate(DoseRae2Dispatcher.EventType type, object arg);

    /// <summary>
    /// Dose Rae2通信用クラス
    /// </summary>
    public class DoseRae2Communicator
    {
        /// <summary>
        /// 受取バッファ
        /// </summary>
        private class RecvBuffer
        {
            /// <summary>
            /// クリア
            /// </summary>
            public void Clear()
            {
                // Clear is called from the receive thread and from SendAndRecvData's timeout path
                // on the caller's thread, so it takes the same lock as Append and cannot
                // interleave with a half-finished append.
                lock( analyzeBufferLock )
                {
                    analyzeBuffer.Clear();
                }
            }

            /// <summary>
            /// 一つ受け取りを行う
            /// </summary>
            /// <param name="c">受け取ったデータ</param>
            /// <returns>受け取り結果</returns>
            public List<byte> Append( byte c )
            {
                lock( analyzeBufferLock )
                {
                    // 先頭のデータが不正
                    if( analyzeBuffer.Count == 0 && c != 0x7b )
                    {
                        // Bytes arriving before a 0x7b start byte are logged and dropped, so the
                        // reader resynchronises on the next 0x7b.
                        ToolLog.GetInstance().Add( string.Format( "不明なデータを受け取りました(0x{0:x2})" , c ) );
                        return null;
                    }

                    analyzeBuffer.Add( c );

                    // Until the length byte at index 2 has arrived, size stays 4, which a buffer
                    // of one or two bytes cannot match. After that, the frame length is the length
                    // byte plus 3. For example, with no contents the length byte is 7, giving 10
                    // bytes: start, target, length, four value bytes, command, checksum and end.
                    int size = 4;
                    if( 3 <= analyzeBuffer.Count )
                    {
                        size = analyzeBuffer[2] + 3;
                    }

                    // A copy is returned and the buffer is not emptied here. The caller must call
                    // Clear after a complete frame; otherwise later bytes push Count past size and
                    // no frame ever completes again.
                    if( analyzeBuffer.Count == size )
                    {
                        return new List<byte>( analyzeBuffer );
                    }

                    return null;
                }
            }

            /// <summary>
            /// Holds the frame being assembled, always starting with 0x7b once non-empty.
            /// </summary>
            private List<byte>  analyzeBuffer = new List<byte>();
            private object      analyzeBufferLock = new object();
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DoseRae2Communicator(){}

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~DoseRae2Communicator()
        {
            // If the port is already closed, PortClose just logs and returns false, so finalizing
            // a closed communicator is harmless.
            PortClose();
        }

        /// <summary>
        /// シリアルポートのデータ受信ハンドラ
        /// </summary>
        /// <param name="sender">呼び出し元オブジェクト</param>
        /// <param name="e">イベント情報</param>
        private void DataRecievedHandler( Object sender , SerialDataReceivedEventArgs e )
        {
            // 処理中断中は受け取りを行わない
            if( stop )
            {
                return;
            }

            // SerialPort raises DataReceived on a secondary thread, so everything this handler
            // shares with callers goes through recvLock or volatile fields.
            SerialPort sp = (SerialPort)sender;

            // Only the bytes available now are read. A frame may be split across several events,
            // which is why RecvBuffer keeps partial frames between calls.
            int size = sp.BytesToRead;
            byte[] buffer = new byte[size];

            sp.Read( buffer , 0 , size );
        
            //  一文字ずつ
            for( int i=0 ; i<buffer.Length ; i ++ )
            {
                // 1文字受け取り
                List<byte> analyzeBuffer = recvBuffer.Append( buffer[i] );

                // コマンド受け取りが成功したので解析する
                if( analyzeBuffer != null )
                {
                    // 解析
                    Packet p = Packet.Analyze( analyzeBuffer.ToArray() );

                    // The error code is read right after Analyze, before any later frame is
                    // parsed, so the logged code belongs to this frame.
                    int pe = Packet.ErrorCode;

                    lock( recvLock )
                    {
                        // 受け取りフラグを立てる
                        recieved = true;
                        // lastpacket is published even when parsing failed. A waiting
                        // SendAndRecvData then consumes the null and keeps waiting, because null
                        // never matches the expected command.
                        lastpacket = p;
                    }
                
                    //  エラー処理
                    if( p == null )
                    {
                        ToolLog.GetInstance().Add( string.Format( "パケットの受け取りに失敗しました({0:d})" , pe ) );
                        // The flag stays set until a caller clears it through DetectedError.
                        detectedError = true;
                    }

                    //  バッファのクリア
                    recvBuffer.Clear();
                }
            }
        }

        /// <summary>
        /// コマンド送信
        /// </summary>
        /// <param name="packet">送信するパケット</param>
        private bool SendData( Packet packet )
        {
            // Fails without writing when no port is open or there is nothing to send.
            if( port == null ) return false;
            if( packet == null ) return false;

            int contents_size = packet.ContentsLength();
            //  パケットサイズオーバー
            if( 10 + contents_size - 3 > 255 )
            {
                // The length byte counts from target to the byte before the checksum, 7 plus the
                // contents, and must fit in one byte. Contents therefore cannot exceed 248 bytes.
                return false;
            }

            // Ten bytes of overhead: start, target, length, two 2-byte values, command, checksum
            // and end.
            byte[] buffer = new byte[ 10 + contents_size];
        
            int l = 0;

            // 先頭コード
            buffer[l++] = 0x7b;

            //  ターゲットコード
            buffer[l++] = packet.Target;
        
            //  ターゲットコードから、CRCの一つ手前までのサイズ
            buffer[l++] = (byte)( 10 + contents_size - 3 );

            //  Value1や、Value2はビッグエンディアンなので注意する

            //  Value1
            buffer[l++] = (byte)(packet.Value1 / 256);
            // High byte first. For example, 258 becomes bytes 1 and 2.
            buffer[l++] = (byte)(packet.Value1 % 256);

            //  Value2
            buffer[l++] = (byte)(packet.Value2 / 256);
            buffer[l++] = (byte)(packet.Value2 % 256);
        
            //  コマンド
            buffer[l++] = packet.Command;

            //  内容
            for( int i=0 ; i<contents_size ; i ++ )
            {
                buffer[l++] = packet.Contents[i];
            }
        
            //  チェックサム計算
            int checksum = 0;
            // The sum covers every byte from 0x7b through the last content byte. The checksum then
            // makes that sum plus the checksum byte equal 0 mod 256. For example, a running sum of
            // 0x3c gives a checksum of 0xc4.
            for( int i=0 ; i<l ; i ++ )
            {
                checksum += buffer[i];
                checksum %= 256;
            }

            // A zero sum keeps checksum 0, because 256 would not fit in the byte.
            if( checksum != 0 )
            {
                checksum = 256 - checksum;
            }

            buffer[l++] = (byte)checksum;
        
            //  終了コード
            buffer[l++] = 0x7d;

            // 送信
            port.Write( buffer , 0 , buffer.Length );

            return true;
        }

        /// <summary>
        /// コマンド送受信
        /// </summary>
        /// <param name="sendPacket">送信するパケット</param>
        /// <returns>受け取ったパケット</returns>
        private Packet SendAndRecvData( Packet sendPacket )
        {
            // The flag is cleared before sending so that a reply left over from an earlier
            // exchange is not taken as this command's answer.
            lock( recvLock )
            {
                // 受け取りフラグを下ろしておく
                recieved = false;
            }

            // コマンド送信
            if( SendData(sendPacket) == false )
            {
                return null;
            }

            Packet recvPacket = null;
        
            bool retry = true;
        
            // タイムアウトを10秒にする
            DateTime timeout = DateTime.Now.AddSeconds( 10 );

            // Replies to target 0x38 echo the command. Other targets reply with command plus one,
            // so 0x20 expects 0x21; the byte cast wraps 0xff to 0x00.
            byte ackid = 0x00;
            // 受け取りコマンドを計算
            if( sendPacket.Target == 0x38 )
            {
                ackid = sendPacket.Command;
            }
            else
            {
                ackid = (byte)( sendPacket.Command + 1 );
            }

            // 受け取り待ち
            while( retry && stop == false )
            {
                // Each reply is consumed under the lock. A reply with another command, or a failed
                // parse, is discarded and waiting continues.
                lock( recvLock )
                {
                    if( recieved )
                    {
                        recieved = false;
                        recvPacket = lastpacket;
                        if( recvPacket != null && recvPacket.Command == ackid )
                        {                            
                            retry = false;
                        }
                    }
                }
                // タイムアウトチェック
                if( DateTime.Compare( timeout , DateTime.Now ) < 0 )
                {
                    // The partial frame is dropped so the next command's reply is assembled from a
                    // fresh start byte.
                    recvBuffer.Clear();
                    ToolLog.GetInstance().Add( "タイムアウトしました" );
                    return null;
                }

                //  負荷軽減
                System.Threading.Thread.Sleep(1);
            }

            // When Stop ends the loop early, this is the last packet taken, or null if none was.
            return recvPacket;
        }

        /// <summary>
        /// 処理をすべて止める為のフラグ
        /// </summary>
        public void Stop()
        {
            // Nothing in this class resets the flag. Once set, the handler ignores all data and
            // every later SendAndRecvData returns without waiting.
            stop = true;
        }

        /// <summary>
        /// シリアルポートのオープン
        /// </summary>
        /// <param name="comport">ポート名</param>
        /// <returns>正常終了したか</returns>
        public bool PortOpen( string comport )
        {
            // The name is stored before any check so that PortReOpen can reuse it even when this
            // open fails.
            this.comport = comport;

            if( port != null )
            {
                ToolLog.GetInstance().Add( "ポートが既にオープンしています" );
                return false;
            }

            if( comport == null )
            {
                ToolLog.GetInstance().Add( "ポートが選択されていません" );
                return false;
            }

            try
            {
                // Only the name and 38400 baud are given; other line settings keep the SerialPort
                // defaults.
                port = new SerialPort( comport , 38400 );
                port.Open();
            }
            catch( Exception )
            {
                port = null;
                ToolLog.GetInstance().Add( "シリアルポートのオープンに失敗しました" );
                return false;
            }

            // The handler is attached only after a successful open, so a failed open leaves port
            // null and no handler registered.
            port.DataReceived += new SerialDataReceivedEventHandler( DataRecievedHandler );

            ToolLog.GetInstance().Add( string.Format( "シリアルポート({0:s})をオープンしました" , comport ) );

            return true;
        }

        /// <summary>
        /// シリアルポートのクローズ
        /// </summary>
        /// <returns>正常終了したか</returns>
        public bool PortClose()
        {
            if( port == null )
            {
                ToolLog.GetInstance().Add( "シリアルポートはオープンしていません" );
                return false;
            }

            port.Close();
            port = null;
            ToolLog.GetInstance().Add( "シリアルポートをクローズしました" );

            return true;
        }

        /// <summary>
        /// シリアルポートのリオープン
        /// </summary>
        /// <returns>正常終了したか</returns>
        public bool PortReOpen()
        {
            // Needs a non-empty name from an earlier PortOpen call.
            if( comport == null || comport.Length == 0 )
            {
                ToolLog.GetInstance().Add( "ポートが選択されていません" );
                return false;
            }

            if( port != null )
            {
                // Any open port is closed and replaced, and the new port gets its own handler
                // subscription.
                port.Close();
                port = null;
                ToolLog.GetInstance().Add( "シリアルポートをクローズしました" );
            }

            try
            {
                port = new SerialPort( comport , 38400 );
                port.Open();
            }
            catch( Exception )
            {
                port = null;
                ToolLog.GetInstance().Add( "シリアルポートのオープンに失敗しました" );
                return false;
            }

            port.DataReceived += new SerialDataReceivedEventHandler( DataRecievedHandler );

            ToolLog.GetInstance().Add( string.Format( "シリアルポート({0:s})をオープンしました" , comport ) );

            return true;
        }

        /// <summary>
        /// デバイスとの接続確立
        /// </summary>
        /// <returns>デバイス接続したかどうか</returns>
        public bool CommandConnectDevice()
        {
            // A two-step exchange. The first reply must carry exactly 228 content bytes, and those
            // bytes are then sent back with command 0x3b after byte 175 is set to 1.
            Packet c = new Packet( 0x38 , 0 , 0x0001 , 0x3a , null );
            Packet p = SendAndRecvData( c );
            if( p == null )
            {
                return false;
            }

            if( p.ContentsLength() != 228 )
            {
                return false;
            }

            Packet c2 = new Packet( 0x38 , 0 , 0x0001 , 0x3b , p.Contents );
            c2.Contents[175] = 0x01;
            Packet p2 = SendAndRecvData( c2 );
            if( p2 == null )
            {
                return false;
            }

            // Any reply with the expected command counts as success; its contents are not checked.
            return true;
        }

        /// <summary>
        /// デバイスのログリセット
        /// </summary>
        /// <returns>クリアするかどうか</returns>
        public bool CommandClearLog()
        {
            Packet c = new Packet( 0x3c , 0x0001 , 0x0001 , 0x22 , new byte[2]{0x88,0xff} );
            // Success only means a reply with command 0x23 arrived; its contents are not
            // inspected.
            Packet p = SendAndRecvData( c );
            if( p == null )
            {
                return false;
            }
            ToolLog.GetInstance().Add( "デバイスのログをクリアしました" );
            return true;
        }

        /// <summary>
        /// 累積値クリア
        /// </summary>
        /// <returns>クリアしたかどうか</returns>
        public bool CommandClearD()
        {
            Packet c = new Packet( 0x3c , 0x0001 , 0x0001 , 0x60 , new byte[1]{0x5f} );
            // As with CommandClearLog, only the arrival of a matching reply (0x61) is checked.
            Packet p = SendAndRecvData( c );
            if( p == null )
            {
                return false;
            }
            ToolLog.GetInstance().Add( "デバイスの累積値をクリアしました" );
            return true;
        }

        /// <summary>
        /// 全ログデータ取得
        /// </summary>
        /// <returns>全ログデータ</returns>
        public List<LogData> CommandGetAllData()
        {
            ToolLog.GetInstance().Add( "全ログデータを取得します" );

            Packet c = new Packet( 0x3c , 0x0001 , 0x0001 , 0x20 , new byte[1] { 0x83 } );
            Packet p = SendAndRecvData( c );

            // Bytes 1 to 4 of the 5-byte reply give the total log size, high byte first. For
            // example, 00 00 01 00 gives 256.
            if( p == null || p.ContentsLength() != 5 )
            {
                return null;
            }

            int allSize;

            int index = 1;
            allSize = p.Contents[index++];
            allSize = allSize * 0x100 + p.Contents[index++];
            allSize = allSize * 0x100 + p.Contents[index++];
            allSize = allSize * 0x100 + p.Contents[index++];

            List<LogData> list = new List<LogData>();

            List<byte> buff = new List<byte>();

            for( int i=0;;i ++ )
            {
                // Pages are requested by a two-byte index starting at 0. For example, page 300 is
                // sent as 0x01, 0x2c.
                Packet c2 = new Packet( 0x3c , 0x0001 , 0x0001 , 0x20 , new byte[3] { 0x84 , (byte)(i / 0x100) , (byte)(i % 0x100) } );
                Packet p2 = SendAndRecvData( c2 );

                if( p2 == null )
                {
                    return null;
                }

                if( p2.ContentsLength() == 0 )
                {
                    return null;
                }

                if( p2.Contents[0] != 0x84 )
                {
                    return null;
                }

                // The first four bytes of each page are a header: byte 0 must echo 0x84 and byte 1
                // equal to 0x01 marks the last page. Only the bytes after the header are log data.
                buff.AddRange( p2.Contents.Skip(4) );

                ToolLog.GetInstance().Add( string.Format( "ログ読込中 {0:d}/{1:d}" , buff.Count , allSize ) );

                if( p2.Contents[1] == 0x01 )
                {
                    break;
                }
            }

            // The concatenated data must match the announced size exactly, or nothing is returned.
            if( buff.Count != allSize )
            {
                ToolLog.GetInstance().Add( "ログの取得に失敗しました" );
                return null;
            }

            int address = 0;

            // Records are parsed back to back. Each has a 104-byte header followed by 4 bytes per
            // sample, so 3 samples take 116 bytes. A record that runs past the data throws from
            // the List indexer rather than returning null.
            while( address < buff.Count )
            {
                //  始まりの2バイトを確認する
                if( buff[address ++] != 0xfd )
                {
                    return null;
                }

                if( buff[address ++] != 0xfd )
                {
                    return null;
                }

                //  アドレスの上から1バイトを読み飛ばす
                address ++;

                //  パスワード5バイト
                address += 5;

                address += 16;

                //  年月日時分秒
                int year		= 2000 + buff[address ++];
                int month		= buff[address ++];
                int day			= buff[address ++];
                int hour		= buff[address ++];
                int minute		= buff[address ++];
                int second		= buff[address ++];

                // The DateTime constructor throws on an invalid stored date, such as month 0.
                DateTime record	= new DateTime( year , month , day , hour , minute , second );

                //  年月日時分秒
                int s_year		= 2000 + buff[address ++];
                int s_month		= buff[address ++];
                int s_day		= buff[address ++];
                int s_hour		= buff[address ++];
                int s_minute	= buff[address ++];
                int s_second	= buff[address ++];

                DateTime s_date	= new DateTime( s_year , s_month , s_day , s_hour , s_minute , s_second );

                //	記録間隔
                int ninterval = buff[address ++];
                // The interval is two bytes, high first, and is later added as seconds.
                ninterval = ninterval * 0x100 + buff[address ++];

                address += 21;

                //	加算カウント
                int nplus_count = buff[address ++];
                nplus_count = nplus_count * 0x100 + buff[address ++];
                nplus_count = nplus_count * 0x100 + buff[address ++];
                nplus_count = nplus_count * 0x100 + buff[address ++];

                address += 8;

                address += 5;

                address += 15;

                //	記録クラス内格納データ数
                address += 4;

                //	記録クラス新規格納データインデックス
                address += 4;

                //	記録クラス内データポインタ
                address += 4;

                //	ループ描画エリア
                address ++;
            

                DateTime logdate = record;

                //	過去分の生データ取得、保存
                for( int i=0 ; i<nplus_count ; i ++ )
                {
                    // The first sample is stamped one interval after the record time. With
                    // interval 60 and a record time of 10:00:00, three samples get 10:01, 10:02
                    // and 10:03.
                    logdate = logdate.AddSeconds( ninterval );

                    // Each sample is a 4-byte unsigned value, high byte first.
                    uint data = buff[address ++];
                    data = data * 0x100 + buff[address ++];
                    data = data * 0x100 + buff[address ++];
                    data = data * 0x100 + buff[address ++];

                    LogData ld = new LogData();
                    ld.time = logdate;
                    ld.value = data;

                    list.Add( ld );
                }
            }

            // Leftover or overrun bytes are only logged; the decoded list is still returned.
            if( address != buff.Count )
            {
                ToolLog.GetInstance().Add( "ログの読み込みで予期しない余りが出ました" );
            }

            ToolLog.GetInstance().Add( "ログを正常に取得しました" );

            return list;
        }

        /// <summary>
        /// Property:デバイスとの通信エラー状態の取得と設定
        /// </summary>
        public bool DetectedError
        {
            // Set by the receive handler when a frame fails to parse. Callers clear it by
            // assigning false.
            get { return detectedError; }
            set { detectedError = value; }
        }

        /// <summary>
        /// Null whenever no port is open; SendData checks this before writing.
        /// </summary>
        private SerialPort          port;

        //  シリアルポートのデータ受取り
        private volatile bool       recieved;
        /// <summary>
        /// The most recently parsed reply, possibly null after a failed parse. It is written by the
        /// receive thread and read under recvLock together with recieved.
        /// </summary>
        private volatile Packet     lastpacket;

        //  シリアルポートの受取りバッファの排他制御
        //  受け取り、レスポンス両方扱うため、ここで管理する
        private object              recvLock = new object();

        //  受取りバッファ
        private volatile RecvBuffer recvBuffer = new RecvBuffer();

        //  すべての処理を停止する
        private volatile bool       stop;

        //  エラーフラグ
        private volatile bool       detectedError;

        //  再接続用ポート名格納変数
        private string              comport = "";
    }
}
