using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
/// <summary>One pick of the fantasy league: a driver, or a constructor when constructor is set; price in $m; team is the constructor a driver races for.</summary>
[Serializable]public class FantasyItem{public string id,name,team;public int price;public bool constructor;}

/// <summary>Client of the fantasy league service at $RR_LEAGUE_URL: sign-in, the team's lineup and boost, weekend lock, standings and history. Requests run as tasks polled by coroutines, so no frame waits; without the setting the league is offline.</summary>
public class RRFantasy:MonoBehaviour{
 static readonly HttpClient http=new HttpClient{Timeout=TimeSpan.FromSeconds(15)};
 static string url=>(Environment.GetEnvironmentVariable("RR_LEAGUE_URL")??"").TrimEnd('/');
 public string token="",notice="",teamName="",boost="";
 public bool busy,constructors,created,editing;
 public List<string> drivers=new List<string>(),teams=new List<string>();
 public Dictionary<string,object> profile=new Dictionary<string,object>(),teamDetail;
 public Dictionary<string,object> Weekend{get;private set;}=new Dictionary<string,object>();
 public bool Locked{get;private set;}
 const string Offline="The fantasy league is offline: no league service is set (RR_LEAGUE_URL).";
 void Awake(){if(url=="")notice=Offline;}
 /// <summary>Total price of the picked drivers and constructors in $m.</summary>
 public int Cost=>Catalog.Fantasy.Where(f=>drivers.Contains(f.id)||teams.Contains(f.id)).Sum(f=>f.price);
 /// <summary>The published weekend's deadline has gone; a missing or unreadable deadline never counts as passed.</summary>
 public bool DeadlinePassed=>Deadline(out var d)&&DateTime.UtcNow>=d;
 bool Deadline(out DateTime d){return DateTime.TryParse(Json.Str(Weekend,"deadline"),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AdjustToUniversal|System.Globalization.DateTimeStyles.AssumeUniversal,out d);}
 /// <summary>Time left to the deadline as days, hours and minutes.</summary>
 public string Countdown(){if(!Deadline(out var d))return "No deadline published";var left=d-DateTime.UtcNow;return left<=TimeSpan.Zero?"Deadline passed":"Deadline in "+(left.Days>0?left.Days+"d ":"")+left.Hours+"h "+left.Minutes+"m";}
 /// <summary>Adds or removes a pick; at most five drivers and two constructors, and a removed driver loses the boost.</summary>
 public void Toggle(FantasyItem item){var list=item.constructor?teams:drivers;if(list.Remove(item.id)){if(boost==item.id)boost="";}else if(list.Count<(item.constructor?2:5))list.Add(item.id);}
 /// <summary>Signs in under the active driver's name, then loads the team.</summary>
 public void StartLogin(){var game=GetComponent<RRGame>();string name=game!=null&&game.profile!=null?game.profile.name:"Driver";
  StartCoroutine(Call("POST","/login",new Dictionary<string,object>{{"name",name}},r=>{token=Json.Str(r,"token");return Load();}));}
 public void SignOut(){token="";profile=new Dictionary<string,object>();Weekend=new Dictionary<string,object>();drivers.Clear();teams.Clear();boost=teamName="";created=editing=Locked=false;teamDetail=null;notice="Signed out.";}
 /// <summary>Reloads the team, weekend and league from the service and leaves editing unless no team exists yet.</summary>
 public IEnumerator Load(){return Call("GET","/team",null,r=>{Apply(r);return null;});}
 /// <summary>Sends the lineup, name and boost; lockWeekend locks it for the weekend and unlockWeekend opens it again. A full lineup of five drivers and two constructors within $100m is needed.</summary>
 public void Save(bool lockWeekend,bool unlockWeekend){
  if(teamName.Trim()==""){notice="Name your team first.";return;}if(drivers.Count!=5||teams.Count!=2||Cost>100){notice="Pick five drivers and two constructors within $100m.";return;}
  var body=new Dictionary<string,object>{{"name",teamName.Trim()},{"drivers",drivers},{"teams",teams},{"boost",boost},{"lock",lockWeekend},{"unlock",unlockWeekend}};
  StartCoroutine(Call("POST","/team",body,r=>{Apply(r);notice=lockWeekend?"Weekend locked.":unlockWeekend?"Weekend unlocked.":"Team saved.";return null;}));}
 void Apply(Dictionary<string,object> r){Weekend=Json.Obj(r.Get("weekend"));profile=Json.Obj(r.Get("profile"));var team=r.Get("team") as Dictionary<string,object>;created=team!=null;team=Json.Obj(team);
  teamName=Json.Str(team,"name",teamName);drivers=Json.Arr(team.Get("drivers")).Select(x=>x.ToString()).ToList();teams=Json.Arr(team.Get("teams")).Select(x=>x.ToString()).ToList();boost=Json.Str(team,"boost");Locked=Json.Bool(team,"locked");editing=!created;notice="";}
 /// <summary>Runs one request while busy, waiting frame by frame for the task; a refusal or failure is shown in notice and the follow-up (a nested coroutine or null) runs only on success.</summary>
 IEnumerator Call(string method,string path,Dictionary<string,object> body,Func<Dictionary<string,object>,IEnumerator> done){
  if(url==""){notice=Offline;yield break;}if(busy)yield break;busy=true;
  var task=Send(method,path,body);while(!task.IsCompleted)yield return null;busy=false;
  if(task.IsFaulted){notice="The league service is unreachable. Try again later.";yield break;}
  Dictionary<string,object> reply;try{reply=Json.Parse(task.Result.text) as Dictionary<string,object>;}catch(Exception){reply=null;}
  if(!task.Result.ok||reply==null){notice=Json.Str(Json.Obj(reply),"error",task.Result.ok?"The league service sent an unreadable reply.":"The league service refused the request.");yield break;}
  var next=done(reply);if(next!=null)yield return next;}
 async Task<(bool ok,string text)> Send(string method,string path,Dictionary<string,object> body){
  var request=new HttpRequestMessage(new HttpMethod(method),url+path);if(token!="")request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);
  if(body!=null)request.Content=new StringContent(Json.Stringify(body),System.Text.Encoding.UTF8,"application/json");
  using(var response=await http.SendAsync(request))return (response.IsSuccessStatusCode,await response.Content.ReadAsStringAsync());}
 /// <summary>Lower-case hex SHA-256 of the UTF-8 text.</summary>
 public static string Sha(string text){using(var sha=System.Security.Cryptography.SHA256.Create())return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text)).Select(b=>b.ToString("x2")));}
}
}
