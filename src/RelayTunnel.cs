/*
 * Forwards game traffic over UDP between a relay and a local game server. A hello thread keeps
 * sending an 'H' packet that carries a random 16-byte token. Read waits for an 'A' answer that
 * echoes this token, which sets Session and PublicPort and releases Open. Each 'D' packet from the
 * relay names a remote player: Deliver gives that player its own local socket and passes the
 * payload to the server. Pump reads the server's replies on those sockets and wraps them back into
 * 'D' packets. The peer tables are shared between threads under gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace JalsaNex {
    public sealed class RelayException : Exception{public RelayException(string message):base(message){}}
    public sealed class RelayTunnel : IDisposable {
        public const int DefaultControlPort=26990;
        /// <summary>
        /// HelloMs is the resend period once the relay has answered. PeerIdleMs is how long a
        /// player may stay silent before Pump drops its socket.
        /// </summary>
        const int Version=1,HelloMs=5000,PeerIdleMs=120000;
        public readonly IPEndPoint Relay;
        readonly IPEndPoint server;readonly int gamePort;readonly bool list;readonly string master;
        readonly Socket tunnel;readonly byte[] token=new byte[16];
        readonly object gate=new object();
        /// <summary>
        /// peers is keyed by the remote IPv4 address and port, byLocalPort by the port of the local
        /// socket made for that player. Both hold the same Peer objects and change together under
        /// gate.
        /// </summary>
        readonly Dictionary<long,Peer> peers=new Dictionary<long,Peer>();
        readonly Dictionary<int,Peer> byLocalPort=new Dictionary<int,Peer>();
        readonly HashSet<string> banned=new HashSet<string>();
        readonly ManualResetEvent opened=new ManualResetEvent(false);
        /// <summary>
        /// Probe registers an event here for each random id. Read stores the relay's reply in
        /// probeResults and then sets the event.
        /// </summary>
        readonly Dictionary<uint,ManualResetEvent> probes=new Dictionary<uint,ManualResetEvent>();
        readonly Dictionary<uint,bool> probeResults=new Dictionary<uint,bool>();
        volatile bool stopping;
        DateTime lastAnswer=DateTime.UtcNow;
        public uint Session{get;private set;}
        public int PublicPort{get;private set;}
        public IPEndPoint SeenAs{get;private set;}
        public string Refused{get;private set;}
        public long PacketsIn,PacketsOut;
        RelayTunnel(IPEndPoint relay,IPEndPoint server,int gamePort,bool list,string master){
            Relay=relay;this.server=server;this.gamePort=gamePort;this.list=list;this.master=master??"";
            using(RandomNumberGenerator generator=RandomNumberGenerator.Create())generator.GetBytes(token);
            tunnel=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
            tunnel.Bind(new IPEndPoint(IPAddress.Any,0));IgnoreConnectionResets(tunnel);
        }
        public static RelayTunnel Open(IPEndPoint relay,IPEndPoint server,int gamePort,bool list,string master,int timeoutMs){
            RelayTunnel tunnel=new RelayTunnel(relay,server,gamePort,list,master);
            tunnel.Start();
            // An 'E' refusal also sets opened but leaves PublicPort at 0, so a refusal fails here
            // with the relay's message.
            if(!tunnel.opened.WaitOne(timeoutMs)||tunnel.PublicPort==0){
                string refused=tunnel.Refused;tunnel.Dispose();
                throw new RelayException(refused??("The relay at "+relay+" did not answer."));
            }
            return tunnel;
        }
        void Start(){Thread(Read,"relay tunnel");Thread(Pump,"relay players");Thread(delegate(){
            while(!stopping){Hello();
                // slept grows by 100 on each pass. Once answered, hellos go out every 5 s. While
                // unanswered each pass sleeps only 25 ms, so hellos repeat about every 1.25 s.
                for(int slept=0;slept<HelloMs&&!stopping;slept+=100)System.Threading.Thread.Sleep(opened.WaitOne(0)?100:25);
            }},"relay hello");}
        static void Thread(ThreadStart body,string name){new System.Threading.Thread(body){IsBackground=true,Name=name}.Start();}
        void Hello(){
            byte[] hoster=Encoding.ASCII.GetBytes(master);
            // Layout: 'H', version, token at 2..17, list flag at 18, game port big-endian at
            // 19..20, then the master name in ASCII.
            byte[] packet=new byte[21+hoster.Length];
            packet[0]=(byte)'H';packet[1]=Version;
            Buffer.BlockCopy(token,0,packet,2,16);packet[18]=(byte)(list?1:0);
            packet[19]=(byte)(gamePort>>8);packet[20]=(byte)gamePort;
            Buffer.BlockCopy(hoster,0,packet,21,hoster.Length);
            Send(packet);
        }
        void Send(byte[] data){try{tunnel.SendTo(data,Relay);}catch(SocketException){}catch(ObjectDisposedException){}}
        /// <summary>
        /// Only 'A' answers refresh lastAnswer, and the hello thread draws one every 5 s, so 15 s
        /// of silence is about three missed answers.
        /// </summary>
        public bool Alive{get{return (DateTime.UtcNow-lastAnswer).TotalMilliseconds<15000;}}
        public int Players{get{lock(gate)return peers.Count;}}
        void Read(){
            byte[] buffer=new byte[65536];
            while(!stopping){
                EndPoint from=new IPEndPoint(IPAddress.Any,0);int n;
                try{n=tunnel.ReceiveFrom(buffer,ref from);}
                catch(SocketException){continue;}
                catch(ObjectDisposedException){break;}
                // Datagrams from any address other than the relay are ignored.
                if(n<1||!((IPEndPoint)from).Equals(Relay))continue;
                char kind=(char)buffer[0];
                // An 'A' packet needs 29 bytes: token at 1..16, session at 17..20, public port at
                // 21..22, then the address the relay sees at 23..28.
                if(kind=='A'&&n>=29&&SameToken(buffer,1)){
                    lastAnswer=DateTime.UtcNow;
                    Session=Read32(buffer,17);PublicPort=Read16(buffer,21);
                    SeenAs=new IPEndPoint(new IPAddress(new byte[]{buffer[23],buffer[24],buffer[25],buffer[26]}),Read16(buffer,27));
                    opened.Set();
                }else if(kind=='E'&&n>=17&&SameToken(buffer,1)){Refused="The relay refused: "+Encoding.ASCII.GetString(buffer,17,n-17)+".";opened.Set();}
                else if(kind=='D'&&n>=7&&PublicPort!=0)Deliver(buffer,n);
                else if(kind=='R'&&n>=6){
                    // An 'R' packet answers a probe: the id is at 1..4, and a result byte of 1 at
                    // offset 5 gives true.
                    uint id=Read32(buffer,1);
                    lock(gate){ManualResetEvent waiting;if(probes.TryGetValue(id,out waiting)){probeResults[id]=buffer[5]==1;waiting.Set();}}
                }
            }
        }
        void Deliver(byte[] buffer,int n){
            IPAddress address=new IPAddress(new byte[]{buffer[1],buffer[2],buffer[3],buffer[4]});int port=Read16(buffer,5);
            long key=((long)Read32(buffer,1)<<16)|(uint)port;
            Peer peer;
            lock(gate){
                // Read under the lock that Ban writes it under.
                if(banned.Contains(address.ToString()))return;
                if(!peers.TryGetValue(key,out peer)){
                    Socket local=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
                    // Binding to the server's address on port 0 gives each player its own local
                    // port. The server then sees each remote player as a separate sender, and its
                    // replies map back to the player through byLocalPort.
                    local.Bind(new IPEndPoint(server.Address,0));IgnoreConnectionResets(local);
                    peer=new Peer{Address=new IPEndPoint(address,port),Local=local};
                    peers[key]=peer;byLocalPort[((IPEndPoint)local.LocalEndPoint).Port]=peer;
                }
                peer.Last=DateTime.UtcNow;
            }
            // Bytes 0..6 are the relay header; only the payload from offset 7 goes to the server.
            try{peer.Local.SendTo(buffer,7,n-7,SocketFlags.None,server);Interlocked.Increment(ref PacketsIn);}
            catch(SocketException){}catch(ObjectDisposedException){}
        }
        void Pump(){
            byte[] buffer=new byte[65536];
            while(!stopping){
                List<Socket> sockets;
                lock(gate){
                    DateTime now=DateTime.UtcNow;
                    // The table is copied first because Drop removes entries from peers while it
                    // is being enumerated.
                    foreach(KeyValuePair<long,Peer>pair in new List<KeyValuePair<long,Peer>>(peers))
                        if((now-pair.Value.Last).TotalMilliseconds>PeerIdleMs)Drop(pair.Key,pair.Value);
                    sockets=new List<Socket>();
                    foreach(Peer peer in peers.Values)sockets.Add(peer.Local);
                }
                if(sockets.Count==0){System.Threading.Thread.Sleep(20);continue;}
                // The timeout is in microseconds, so this waits up to 100 ms. Select leaves only
                // the readable sockets in the list.
                try{Socket.Select(sockets,null,null,100000);}catch(SocketException){continue;}catch(ObjectDisposedException){continue;}
                foreach(Socket socket in sockets){
                    Peer peer;
                    int n;
                    try{
                        lock(gate){byLocalPort.TryGetValue(((IPEndPoint)socket.LocalEndPoint).Port,out peer);}
                        // A peer dropped by Ban or by the idle sweep after Select has no entry
                        // left and is skipped.
                        if(peer==null)continue;
                        n=socket.Receive(buffer);
                    }catch(SocketException){continue;}catch(ObjectDisposedException){continue;}
                    // The server's reply may name its own game port. That port is replaced with
                    // PublicPort, the port players reach at the relay.
                    byte[] answer=RewriteHostPort(buffer,n,gamePort,PublicPort);
                    // Outgoing layout: 'D', session at 1..4, player IPv4 at 5..8, port at 9..10,
                    // payload from 11.
                    byte[] envelope=new byte[11+answer.Length];
                    envelope[0]=(byte)'D';Write32(envelope,1,Session);
                    Buffer.BlockCopy(peer.Address.Address.GetAddressBytes(),0,envelope,5,4);
                    envelope[9]=(byte)(peer.Address.Port>>8);envelope[10]=(byte)peer.Address.Port;
                    Buffer.BlockCopy(answer,0,envelope,11,answer.Length);
                    Send(envelope);Interlocked.Increment(ref PacketsOut);
                }
            }
        }
        /// <summary>
        /// Callers hold gate. The byLocalPort entry is removed before Close because a closed
        /// socket's LocalEndPoint can no longer be read.
        /// </summary>
        void Drop(long key,Peer peer){
            peers.Remove(key);
            try{byLocalPort.Remove(((IPEndPoint)peer.Local.LocalEndPoint).Port);}catch(ObjectDisposedException){}
            peer.Local.Close();
        }
        public static byte[] RewriteHostPort(byte[] buffer,int length,int gamePort,int publicPort){
            // Text not starting with a backslash, empty input or equal ports return an unchanged
            // copy, so callers always get a new array.
            if(length<1||buffer[0]!='\\'||gamePort==publicPort){byte[] same=new byte[length];Buffer.BlockCopy(buffer,0,same,0,length);return same;}
            string text=GameSpy.Text.GetString(buffer,0,length);
            string needle="\\hostport\\"+gamePort.ToString(CultureInfo.InvariantCulture);
            int at=text.IndexOf(needle,StringComparison.Ordinal);
            // The match must be followed by a backslash or the end of the text. With gamePort
            // 2600, the text \hostport\26001 is therefore left alone.
            if(at>=0&&(at+needle.Length==text.Length||text[at+needle.Length]=='\\'))
                text=text.Substring(0,at)+"\\hostport\\"+publicPort.ToString(CultureInfo.InvariantCulture)+text.Substring(at+needle.Length);
            return GameSpy.Text.GetBytes(text);
        }
        public IPEndPoint PlayerAt(int localPort){
            lock(gate){Peer peer;return byLocalPort.TryGetValue(localPort,out peer)?peer.Address:null;}
        }
        /// <summary>
        /// Bans are stored as address strings and checked in Deliver, so later packets from that
        /// address never reach the server. Players already connected from it are dropped at once.
        /// </summary>
        public void Ban(IPAddress address){
            lock(gate){
                banned.Add(address.ToString());
                foreach(KeyValuePair<long,Peer>pair in new List<KeyValuePair<long,Peer>>(peers))
                    if(pair.Value.Address.Address.Equals(address))Drop(pair.Key,pair.Value);
            }
        }
        /// <summary>
        /// Returns the relay's answer for the given port, or null on timeout or when no answer was
        /// recorded.
        /// </summary>
        public bool? Probe(int port,int timeoutMs){
            byte[] content=new byte[4];bool answered;
            using(RandomNumberGenerator generator=RandomNumberGenerator.Create())generator.GetBytes(content);
            uint id=Read32(content,0);
            ManualResetEvent waiting=new ManualResetEvent(false);
            lock(gate){probes[id]=waiting;}
            // Layout: 'P', session at 1..4, random id at 5..8, port big-endian at 9..10.
            byte[] packet=new byte[11];packet[0]=(byte)'P';Write32(packet,1,Session);
            Buffer.BlockCopy(content,0,packet,5,4);packet[9]=(byte)(port>>8);packet[10]=(byte)port;
            Send(packet);
            answered=waiting.WaitOne(timeoutMs);
            lock(gate){
                // Out of probes, Read can no longer set it, so it is closed here.
                probes.Remove(id);waiting.Close();
                bool answer;
                if(answered&&probeResults.TryGetValue(id,out answer)){probeResults.Remove(id);return answer;}
            }
            return null;
        }
        bool SameToken(byte[] buffer,int offset){for(int i=0;i<16;i++)if(buffer[offset+i]!=token[i])return false;return true;}
        static int Read16(byte[] b,int at){return (b[at]<<8)|b[at+1];}
        static uint Read32(byte[] b,int at){return ((uint)b[at]<<24)|((uint)b[at+1]<<16)|((uint)b[at+2]<<8)|b[at+3];}
        static void Write32(byte[] b,int at,uint value){b[at]=(byte)(value>>24);b[at+1]=(byte)(value>>16);b[at+2]=(byte)(value>>8);b[at+3]=(byte)value;}
        static void IgnoreConnectionResets(Socket socket){try{socket.IOControl(unchecked((int)0x9800000C),new byte[4],null);}catch(SocketException){}}
        public void Dispose(){
            // Closing the tunnel makes ReceiveFrom throw ObjectDisposedException, which ends Read.
            // The other threads stop at their next check of stopping.
            stopping=true;tunnel.Close();
            lock(gate){foreach(Peer peer in peers.Values)peer.Local.Close();peers.Clear();byLocalPort.Clear();}
        }
        sealed class Peer{public IPEndPoint Address;public Socket Local;public DateTime Last;}
        public static IPEndPoint ParseRelay(string text){
            text=(text??"").Trim();if(text.Length==0)return null;
            // Text without a colon gets DefaultControlPort added; null or blank text returns null
            // before parsing.
            if(text.IndexOf(':')<0)text=text+":"+DefaultControlPort.ToString(CultureInfo.InvariantCulture);
            return Game.ParseAddress(text);
        }
    }
}
