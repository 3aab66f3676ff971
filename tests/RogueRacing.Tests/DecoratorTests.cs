/*
 * Checks the decoration editor: a lamp placed in open field, a second placement refused near the
 * road, and a save, undo and load of the layout file. Props counts the "User scenery" transforms
 * under the world root. Road estimates the distance to the track by sampling 60 points along one
 * lap.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class DecoratorTests
{
    [Fact]
    public void PlacesAPropRefusesOneOnTheRoadSavesAndLoads()
    {
        var s = Game.Start(); s.Run("press TRACK DESIGN STUDIO"); s.Run("press DECORATE EXISTING TRACK");
        var world = Game.RR.world; var cam = world.cameraMain; var track = world.simulation.track;
        int Props() => world.root.GetComponentsInChildren<Transform>().Count(t => t.name == "User scenery");
        float Road(Vector3 p) => Enumerable.Range(0, 60).Min(i => Vector3.Distance(p, track.At(i * track.lap / 60f, 0)));
        // A field point well clear of the road, and the start line, as the camera shows them.
        Vector3 field = Enumerable.Range(0, 100).Select(i => { var ray = cam.ScreenPointToRay(new Vector3(450 + i % 10 * 140, 100 + i / 10 * 90)); new Plane(Vector3.up, 0).Raycast(ray, out float d); return ray.GetPoint(d); }).First(p => Road(p) > 12);
        Vector3 a = cam.WorldToScreenPoint(field), b = cam.WorldToScreenPoint(track.At(0, 0));
        // The click measures y from the top of the screen, while WorldToScreenPoint measures from
        // the bottom, hence Screen.height minus y.
        s.Run("press LAMP"); s.Run($"click {a.x} {Screen.height - a.y}");
        Assert.Equal(1, Props());
        s.Run($"click {b.x} {Screen.height - b.y}");
        Assert.True(s.Shows("Too close to the road."));
        Assert.Equal(1, Props());
        s.Run("press SAVE LAYOUT"); Assert.True(s.Shows("Scenery layout saved."));
        s.Run("press UNDO PLACEMENT"); Assert.Equal(0, Props());
        s.Run("press LOAD LAYOUT"); Assert.Equal(1, Props());
        Assert.Equal(4, ZenneVik.RogueRacing.Store.Read<ZenneVik.RogueRacing.RRGame.DecorationFile>("decoration-" + Game.RR.trackId + ".json").items[0].kind);
        // Replacing the save file with a directory of the same name makes the next write fail.
        string file = ZenneVik.RogueRacing.Store.PathFor("decoration-" + Game.RR.trackId + ".json"); System.IO.File.Delete(file); System.IO.Directory.CreateDirectory(file);
        s.Run("press SAVE LAYOUT"); Assert.True(s.Shows("Could not save decoration-")); // a failed write is not shown as saved
    }
}
