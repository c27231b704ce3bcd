/*
 * The wire format every job rests on, through Protocol and ZPackage as the mod uses them.
 */
using System.Collections.Generic;
using MELVINEX.SharedMap;
using UnityEngine;
using Xunit;

/// <summary>
/// These tests check the mod's wire format, without any game process, by encoding values with
/// Protocol and decoding them from a fresh ZPackage built on the encoded bytes. Pixel index lists
/// and pin operations must come back unchanged. PinKey equality must ignore height and compare
/// positions in half-metre steps.
/// </summary>
public class ProtocolTests
{
    [Fact]
    public void IndicesRoundTripAndDecodingStopsPastTheGrid()
    {
        // Covers small gaps, a large gap and the last valid index, Pixels - 1.
        List<int> sorted = new() { 0, 5, 300, 70000, Protocol.Pixels - 1 };
        ZPackage pkg = Protocol.EncodeIndices(sorted);
        Assert.Equal(sorted, Protocol.DecodeIndices(new ZPackage(pkg.GetArray())));

        ZPackage past = Protocol.EncodeIndices(new List<int> { 7, Protocol.Pixels, Protocol.Pixels + 3 });
        // Decoding stops at the first index at or past Pixels and drops everything after it.
        Assert.Equal(new List<int> { 7 }, Protocol.DecodeIndices(new ZPackage(past.GetArray())));
    }

    [Fact]
    public void PinOpsRoundTripEveryField()
    {
        PinOp op = new()
        {
            Kind = PinOpKind.Check, Type = 3, Pos = new Vector3(1.5f, 2f, -7.25f), Name = "Iron", Checked = true,
            Author = "Steam_1", OwnerId = "Steam_2", OwnerName = "A",
        };
        PinOp read = Assert.Single(Protocol.DecodePinOps(new ZPackage(Protocol.EncodePinOps(new List<PinOp> { op }).GetArray())));
        Assert.Equal((op.Kind, op.Type, op.Pos, op.Name, op.Checked, op.Author, op.OwnerId, op.OwnerName),
            (read.Kind, read.Type, read.Pos, read.Name, read.Checked, read.Author, read.OwnerId, read.OwnerName));
    }

    [Fact]
    public void PinKeysRoundToHalfMetresAndIgnoreHeight()
    {
        // 10.3 m and 10.4 m fall into the same half-metre step, and the height of 0 or 50 is not
        // part of the key.
        Assert.Equal(new PinKey(2, new Vector3(10.3f, 0f, 4f)), new PinKey(2, new Vector3(10.4f, 50f, 4f)));
        // X counts half-metres, so 10.25 m gives 20.
        Assert.Equal(20, new PinKey(2, new Vector3(10.25f, 0f, 0f)).X);
        Assert.NotEqual(new PinKey(2, new Vector3(10f, 0f, 0f)), new PinKey(3, new Vector3(10f, 0f, 0f)));
    }
}
