using System;
using System.Collections;
using System.IO;
using System.Net.Http;
using System.Text;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    /// <summary>Bug reports: each is queued as a file under the save folder and sent to $RR_REPORTS_URL/reports; delivered files are deleted, failed ones wait for the next try.</summary>
    public class RRReports : MonoBehaviour {
        /// <summary>Turns report uploads off for the whole process (verifier and pilots).</summary>
        public static bool SuppressNetwork;
        static readonly HttpClient http=new HttpClient();
        static bool sending;
        [Serializable] class Report { public string kind="bug",text,version,time,gameplay=""; }
        static string Queue{get{string dir=Store.PathFor("reports/queue");Directory.CreateDirectory(dir);return dir;}}
        /// <summary>Queues the text with the game version and, when asked and a race is running, the race state as JSON; then tries to send at once.</summary>
        public void QueueBug(string text,RaceSimulation sim,bool includeGameplay){
            var report=new Report{text=text,version=RRGame.Version,time=DateTime.UtcNow.ToString("o"),gameplay=includeGameplay&&sim!=null?JsonUtility.ToJson(sim.state):""};
            File.WriteAllText(Path.Combine(Queue,"bug-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".json"),JsonUtility.ToJson(report));
            StartCoroutine(Send());
        }
        /// <summary>Sends the queue now and again every 30 s of real time.</summary>
        public IEnumerator Retry(){while(true){yield return Send();yield return new WaitForSecondsRealtime(30);}}
        /// <summary>Posts queued reports oldest first without blocking frames; stops at the first failure so the rest wait for the next try. Nothing is sent when the URL is unset or the network is suppressed.</summary>
        IEnumerator Send(){
            string url=Environment.GetEnvironmentVariable("RR_REPORTS_URL");
            if(sending||SuppressNetwork||string.IsNullOrEmpty(url))yield break;
            sending=true;
            try{
                var files=Directory.GetFiles(Queue,"*.json");Array.Sort(files,StringComparer.Ordinal);
                foreach(var file in files){
                    var task=http.PostAsync(url.TrimEnd('/')+"/reports",new StringContent(File.ReadAllText(file),Encoding.UTF8,"application/json"));
                    while(!task.IsCompleted)yield return null;
                    if(task.Status!=System.Threading.Tasks.TaskStatus.RanToCompletion||!task.Result.IsSuccessStatusCode)yield break;
                    File.Delete(file);
                }
            }finally{sending=false;}
        }
    }
}
