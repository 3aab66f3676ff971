/*
 * Drives the hex track editor through clicks, drags and keys, and checks the draft's piece count
 * and the status text. Cell turns an axial hex (q,r) into screen coordinates through the editor
 * camera, flipping y because screen rows count from the top. The map starts with 5 pieces, and
 * EXAMPLE LOOP loads a 20-piece loop named Workshop test circuit. The tests cover placing and
 * refusing pieces, undo and redo, test drives, export and import, and saving the draft. Exceptions
 * are collected from the log and must stay empty.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using ZenneVik.RogueRacing;

public class TrackStudioTests
{
    /// <summary>Clicks the centre of hex (q,r) as the editor's camera shows it.</summary>
    static string Cell(RRHexEditor hex, int q, int r) { var p = hex.camera.WorldToScreenPoint(RRHexEditor.Center(q, r)); return $"{p.x} {Screen.height - p.y}"; }

    [Fact]
    public void PlacesAPieceMovesTheStartTestDrivesAndComesBack()
    {
        var s = Game.Start(); var errors = new List<string>();
        Application.LogCallback log = (m, st, t) => { if (t == LogType.Exception) errors.Add(m); };
        Application.logMessageReceived += log;
        try
        {
            s.Run("press TRACK DESIGN STUDIO"); var hex = Game.RR.hex;
            // A straight at (3,0) joins the starting map, making six pieces.
            s.Run("press STRAIGHT"); s.Run("click " + Cell(hex, 3, 0));
            Assert.True(s.Shows("Piece placed."));
            Assert.Equal(6, hex.draft.pieces.Count);
            // Escape drops the tool. Dragging from (0,0) to (0,3) moves the whole start section,
            // so the first piece now sits at r = 3.
            s.Run("key Escape"); s.Run($"drag {Cell(hex, 0, 0)} {Cell(hex, 0, 3)}");
            Assert.True(s.Shows("Moved the complete start/pit section."));
            Assert.Equal(3, hex.draft.pieces[0].r);
            s.Run("press EXAMPLE LOOP"); s.Run("press TEST DRIVE LOOP"); s.Run("wait 20");
            Assert.Equal("race", Game.RR.screen);
            Assert.True(s.Shows("Workshop test circuit"));
            s.Run("key Escape"); s.Run("press RETURN TO TRACK EDITOR");
            Assert.True(s.Shows("HEX CREATOR"));
            // Returning from the test drive brings the 20-piece loop back into the editor.
            Assert.Equal(20, hex.draft.pieces.Count);
            s.Run("press Back");
            Assert.True(s.Shows("TRACK DESIGN STUDIO"));
            // Back writes the draft file, and it carries the loop's name.
            Assert.Equal("Workshop test circuit", Store.Read<HexDraft>("hex-track-draft-v1.json").name);
            Assert.Empty(errors);
        }
        finally { Application.logMessageReceived -= log; }
    }

    [Fact]
    public void RefusedPiecesSayWhyAndUndoRedoRestoreTheMap()
    {
        var s = Game.Start(); s.Run("press TRACK DESIGN STUDIO"); var hex = Game.RR.hex;
        // Three refusals, each with its own status: the cell is occupied, it is reserved for the
        // pits, or it touches no open road end.
        Assert.False(hex.PlaceRoad(0, 0, 0, 3));
        Assert.StartsWith("That hex is occupied", hex.status);
        Assert.False(hex.PlaceRoad(0, -1, 0, 3));
        Assert.Contains("reserved for the pits", hex.status);
        Assert.False(hex.PlaceRoad(3, 1, 0, 3));
        Assert.Equal("Connect this piece to an open road end.", hex.status);
        // After R, the same cell is refused because the ends do not line up, and the map keeps 5
        // pieces.
        s.Run("press STRAIGHT"); s.Run("key R"); s.Run("click " + Cell(hex, 3, 0));
        Assert.True(s.Shows("The road ends do not line up."));
        Assert.Equal(5, hex.draft.pieces.Count);
        Assert.True(hex.PlaceRoad(3, 0, 0, 3));
        // Ctrl+Z removes the piece, and REDO restores it.
        s.Run("key LeftControl+Z"); Assert.Equal(5, hex.draft.pieces.Count);
        s.Run("press REDO"); Assert.Equal(6, hex.draft.pieces.Count);
        s.Run("press EXAMPLE LOOP"); Assert.False(s.Shows("TEST DRIVE LOOP\" (disabled)"));
        // UNDO undoes the loop load, going back to the 6-piece map on which test drive is
        // disabled.
        s.Run("press UNDO"); Assert.Equal(6, hex.draft.pieces.Count);
        Assert.True(s.Shows("TEST DRIVE LOOP\" (disabled)"));
    }

    [Fact]
    public void ExportedDraftImportsBackAndBadFilesAreRefused()
    {
        var s = Game.Start(); s.Run("press TRACK DESIGN STUDIO"); var hex = Game.RR.hex;
        s.Run("press EXAMPLE LOOP"); s.Run("press EXPORT JSON");
        Assert.True(s.Shows("Exported: ")); string file = hex.importPath;
        s.Run("press NEW MAP");
        Assert.Equal(5, hex.draft.pieces.Count);
        // NEW MAP resets to 5 pieces and points importPath at a backup that holds the 20-piece
        // loop.
        Assert.Equal(20, JsonUtility.FromJson<HexDraft>(File.ReadAllText(hex.importPath)).pieces.Count); // the backup
        hex.importPath = file; s.Run("press IMPORT JSON");
        Assert.True(s.Shows("CONNECTED LOOP"));
        Assert.Equal("Workshop test circuit", hex.draft.name);
        Assert.Equal(20, hex.draft.pieces.Count);
        string dir = Path.GetDirectoryName(file);
        // A file of 1,000,001 bytes is refused as too large.
        File.WriteAllText(hex.importPath = Path.Combine(dir, "big.json"), new string(' ', 1000001));
        s.Run("press IMPORT JSON"); Assert.True(s.Shows("Import failed: File too large"));
        File.WriteAllText(hex.importPath = Path.Combine(dir, "other.json"), "{\"schema\":\"svg\"}");
        s.Run("press IMPORT JSON"); Assert.True(s.Shows("Import failed: Unsupported hex file."));
        // The unsupported-schema file is refused, and the imported loop stays in place.
        Assert.Equal(20, hex.draft.pieces.Count);
        s.Run("press SAVE DRAFT"); Assert.True(s.Shows("Draft saved."));
        // Replacing the draft file with a folder of the same name makes the next save fail.
        File.Delete(Store.PathFor("hex-track-draft-v1.json")); Directory.CreateDirectory(Store.PathFor("hex-track-draft-v1.json"));
        s.Run("press SAVE DRAFT"); Assert.True(s.Shows("Could not save hex-track-draft-v1.json"));
    }
}
