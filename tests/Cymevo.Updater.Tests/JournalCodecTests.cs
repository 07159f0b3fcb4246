/*
 * Checks JournalCodec, which frames an update plan and its commit as checksummed records and reads
 * them back. Read reports the plan, whether it was committed, how many leading bytes formed whole
 * valid records, and any corruption. A torn or damaged tail only shortens the valid prefix and
 * leaves the plan uncommitted. A record that checks out but breaks the plan-then-commit sequence
 * is reported as corruption.
 */
using Xunit;
using System.Text;

namespace Cymevo.Updater.Tests;

public class JournalCodecTests
{
    private const string Id = "0190a5b4-7c2e-7d3f-8a1b-123456789abc";

    private static readonly UpdatePlan Plan = new()
    {
        ReleaseId = Id,
        Entries =
        [
            new PlanEntry("bin/a.dll", PlanOperation.Write, null, new FileVersion(3, new string('a', 64))),
            new PlanEntry("old.txt", PlanOperation.Delete, new FileVersion(1, new string('b', 64)), null),
        ],
        InstallLevelsCreated = 2,
        CreateDirectories = ["bin"],
        RemoveDirectories = ["gone"],
    };

    /// <summary>
    /// Frames raw JSON text as checksummed records, so tests can build records that no plan or
    /// commit encoder would produce.
    /// </summary>
    private static byte[] Journal(params string[] jsonRecords) =>
        [.. jsonRecords.SelectMany(json => JournalCodec.Line(Encoding.UTF8.GetBytes(json)))];

    private static byte[] PlanAndCommit() =>
        [.. JournalCodec.Line(JournalCodec.PlanJson(Plan)), .. JournalCodec.Line(JournalCodec.CommitJson(Id))];

    [Fact]
    public void A_plan_and_its_commit_read_back_whole()
    {
        var bytes = PlanAndCommit();

        var content = JournalCodec.Read(bytes);

        Assert.True(content.Committed);
        Assert.Null(content.Corruption);
        Assert.Equal(bytes.Length, content.ValidBytes);
        // Plans are compared through their encoded JSON, so the round trip has to keep every field
        // the encoder writes.
        Assert.Equal(JournalCodec.PlanJson(Plan), JournalCodec.PlanJson(content.Plan));
    }

    [Theory]
    [InlineData(1)] // the commit's LF never reached the disk
    [InlineData(20)] // the commit line was cut inside its JSON
    public void A_torn_tail_is_dropped_and_leaves_the_plan_uncommitted(int cut)
    {
        var bytes = PlanAndCommit();
        var planLength = JournalCodec.Line(JournalCodec.PlanJson(Plan)).Length;

        var content = JournalCodec.Read(bytes.AsSpan(0, bytes.Length - cut));

        Assert.NotNull(content.Plan);
        Assert.False(content.Committed);
        Assert.Null(content.Corruption);
        // ValidBytes equal to the plan record's length shows the reader stops after the last whole
        // record and counts nothing of the cut commit.
        Assert.Equal(planLength, content.ValidBytes);
    }

    [Fact]
    public void A_damaged_checksum_ends_the_chain_there()
    {
        var bytes = PlanAndCommit();
        // Flipping one bit near the end damages only the commit record, so the plan before it
        // still reads but the commit no longer counts.
        bytes[^5] ^= 0x01;

        var content = JournalCodec.Read(bytes);

        Assert.False(content.Committed);
        Assert.NotNull(content.Plan);
    }

    [Theory]
    [InlineData("{\"kind\":\"commit\",\"release_id\":\"" + Id + "\"}")]
    [InlineData("{\"kind\":\"plan\",\"release_id\":\"" + Id + "\",\"force\":true}")]
    [InlineData("[1]")]
    public void A_checksummed_record_that_is_no_plan_is_corruption(string json)
    {
        // The three records are a commit with no plan before it, a plan record holding only a
        // force field beside its kind and id, and a JSON array; each carries a valid checksum yet
        // yields neither plan nor commit.
        var content = JournalCodec.Read(Journal(json));

        Assert.NotNull(content.Corruption);
        Assert.Null(content.Plan);
        Assert.False(content.Committed);
    }

    [Fact]
    public void A_commit_of_another_release_or_a_third_record_is_corruption()
    {
        var plan = Encoding.UTF8.GetString(JournalCodec.PlanJson(Plan));
        var commit = Encoding.UTF8.GetString(JournalCodec.CommitJson(Id));
        var other = Encoding.UTF8.GetString(JournalCodec.CommitJson("0190a5b4-7c2e-7d3f-8a1b-000000000000"));

        // Both a commit naming a different release id and a second commit after a valid one break
        // the expected sequence.
        Assert.NotNull(JournalCodec.Read(Journal(plan, other)).Corruption);
        Assert.NotNull(JournalCodec.Read(Journal(plan, commit, commit)).Corruption);
    }
}
