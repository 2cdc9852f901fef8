using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class CopilotSetup : Form {
 const string Host = "https://releases-backend.example", Key = "<publishable-api-key>";
 const long MaxBytes = 1024L * 1024L * 1024L;
 readonly Label status;
 readonly Button start;
 readonly ProgressBar bar;
 bool working;
 CopilotSetup() {
  Text = "AION 2 Copilot Setup"; ClientSize = new Size(540, 160); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
  status = new Label{Left=20,Top=20,Width=500,Height=55,Text="Download the latest AION 2 Copilot beta, then choose where to install it."};
  start = new Button{Left=20,Top=110,Width=180,Text="Download and install"};
  bar = new ProgressBar{Left=20,Top=80,Width=500}; Controls.AddRange(new Control[]{status,bar,start});
  start.Click += delegate {
   using (FolderBrowserDialog folder = new FolderBrowserDialog{Description="Choose where to download the installer. You can choose the app's install folder in the next step.", SelectedPath=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)}) {
    if (folder.ShowDialog() != DialogResult.OK) return;
    working = true; start.Enabled = false;
    BackgroundWorker worker = new BackgroundWorker{WorkerReportsProgress=true};
    worker.ProgressChanged += delegate(object s, ProgressChangedEventArgs e) { bar.Value = e.ProgressPercentage; status.Text = (string)e.UserState; };
    worker.DoWork += delegate(object s, DoWorkEventArgs e){ e.Result = Download(folder.SelectedPath, (p,t)=>worker.ReportProgress(p,t)); };
    worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e){ working=false; start.Enabled=true; if(e.Error!=null){status.Text="Download failed. You can retry.";MessageBox.Show(this,e.Error.Message,"Setup could not download",MessageBoxButtons.OK,MessageBoxIcon.Hand);return;} try{Process.Start(new ProcessStartInfo((string)e.Result){UseShellExecute=true});Close();}catch(Exception ex){status.Text="Installer saved to "+e.Result;MessageBox.Show(this,ex.Message+"\nOpen the saved installer to continue.");} };
    worker.RunWorkerAsync();
   }
  };
  FormClosing += delegate(object s, FormClosingEventArgs e){ if(working){e.Cancel=true;status.Text="Download in progress. Please wait for verification to finish.";} };
 }
 static bool Hash(string s){ return s!=null && Regex.IsMatch(s,"^[a-fA-F0-9]{64}$"); }
 static string Digest(Stream s){ using(SHA256 h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
 static HttpWebResponse Open(string url, bool feed=false){Uri u=new Uri(url);if(u.Scheme!="https"||u.Host!=new Uri(Host).Host||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Fragment)||!u.IsDefaultPort)throw new Exception("Invalid download address.");HttpWebRequest r=(HttpWebRequest)WebRequest.Create(u);r.AllowAutoRedirect=false;r.Timeout=30000;r.ReadWriteTimeout=30000;if(feed)r.Headers["apikey"]=Key;HttpWebResponse p=(HttpWebResponse)r.GetResponse();if(p.StatusCode!=HttpStatusCode.OK){p.Dispose();throw new Exception("The download server is unavailable.");}return p;}
 static object Json(string url,bool feed=false){using(HttpWebResponse p=Open(url,feed))using(Stream s=p.GetResponseStream()){using(MemoryStream m=new MemoryStream()){byte[] b=new byte[8192];int n;while((n=s.Read(b,0,b.Length))>0){if(m.Length+n>1048576)throw new Exception("Unexpectedly large release metadata.");m.Write(b,0,n);}return new JavaScriptSerializer{MaxJsonLength=1048576}.DeserializeObject(System.Text.Encoding.UTF8.GetString(m.ToArray()));}}}
 static string Field(Dictionary<string,object> row,string key){return row.ContainsKey(key)?row[key] as string:null;}
 static long Number(Dictionary<string,object> row,string key){return Convert.ToInt64(row[key]);}
 static Version VersionOf(Dictionary<string,object> row){Match m=Regex.Match(Field(row,"version")??"","^([0-9]+)[.]([0-9]+)[.]([0-9]+)-beta[.]([0-9]+)$");return m.Success?new Version(int.Parse(m.Groups[1].Value),int.Parse(m.Groups[2].Value),int.Parse(m.Groups[3].Value),int.Parse(m.Groups[4].Value)):null;}
 static string Download(string folder,Action<int,string> progress){
  progress(0,"Checking the latest published beta...");
  object[] releaseRows=(object[])Json(Host+"/rest/v1/aion_app_releases?select=version,download_url,sha256&published=eq.true&channel=eq.beta&order=published_at.desc&limit=20",true);
  var row=releaseRows.Cast<Dictionary<string,object>>().Where(r=>VersionOf(r)!=null&&Hash(Field(r,"sha256"))).OrderByDescending(VersionOf).FirstOrDefault();
  if(row==null)throw new Exception("No published beta is available.");
  string version=Field(row,"version"), manifestUrl=Field(row,"download_url"), expected=Field(row,"sha256");
  var manifest=(Dictionary<string,object>)Json(manifestUrl,false);
  long total=Number(manifest,"bytes");
  if(Field(manifest,"format")!="aion2-copilot-installer"||Field(manifest,"version")!=version||!string.Equals(Field(manifest,"sha256"),expected,StringComparison.OrdinalIgnoreCase)||total<=0||total>MaxBytes)throw new Exception("Invalid installer manifest.");
  var parts=((object[])manifest["parts"]).Cast<Dictionary<string,object>>().ToArray();
  if(parts.Length<1||parts.Length>128||parts.Sum(p=>Number(p,"bytes"))!=total)throw new Exception("Invalid installer parts.");
  foreach(var p in parts){if(!Regex.IsMatch(Field(p,"url")??"","^setup[.]part[0-9]{3}$")||!Hash(Field(p,"sha256"))||Number(p,"bytes")<=0||Number(p,"bytes")>41943040)throw new Exception("Invalid installer part.");}
  string staging=Path.Combine(folder,"AION2-Copilot-Download-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(staging); string joined=Path.Combine(staging,"setup.partial"), output=Path.Combine(staging,"AION2-Copilot-Setup-"+version+"-x64.exe");
  try{
   using(FileStream outx=new FileStream(joined,FileMode.CreateNew,FileAccess.Write)){long done=0;
    foreach(var p in parts){long expectedPart=Number(p,"bytes"),received=0;using(HttpWebResponse r=Open(new Uri(new Uri(manifestUrl),Field(p,"url")).AbsoluteUri))using(Stream s=r.GetResponseStream())using(SHA256 h=SHA256.Create()){byte[] b=new byte[65536];int n;while((n=s.Read(b,0,b.Length))>0){received+=n;if(received>expectedPart)throw new Exception("Installer part exceeds its expected size.");outx.Write(b,0,n);h.TransformBlock(b,0,n,null,0);done+=n;progress((int)(done*95/total),"Downloading "+version+" — "+(done/1048576)+" / "+(total/1048576)+" MB");}h.TransformFinalBlock(new byte[0],0,0);if(received!=expectedPart||!string.Equals(BitConverter.ToString(h.Hash).Replace("-",""),Field(p,"sha256"),StringComparison.OrdinalIgnoreCase))throw new Exception("Download verification failed. Please retry.");}}
   }
   progress(97,"Verifying the installer...");
   using(FileStream check=File.OpenRead(joined))if(!string.Equals(Digest(check),expected,StringComparison.OrdinalIgnoreCase))throw new Exception("Installer verification failed.");
   File.Move(joined,output);
   progress(100,"Starting installer...");
   return output;
  }catch{if(File.Exists(joined))File.Delete(joined);throw;}
 }
 [STAThread]
 static int Main(string[] args) {
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  if(args.Length==2&&args[0]=="--verify-download"){try{Download(args[1],(p,t)=>{});return 0;}catch{return 1;}}
  Application.EnableVisualStyles(); Application.Run(new CopilotSetup());return 0;
 }
}
