using System.Text.Json.Nodes;
using Rensadex.Node.Security;
using Rensadex.Node.Security.Identity;

namespace Rensadex.Tests.Foundation;

public class AuditAndIdentityTests
{
    [Fact]
    public void The_audit_chain_continues_across_restarts()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var first = new AuditLogger(directory);
        first.Write("a", "x");
        var last = first.Write("b", "y", new { n = 1 });

        var restarted = new AuditLogger(directory);
        // The restarted logger resumes from the last hash written to disk.
        Assert.Equal(last.Hash, restarted.Checksum);
        var next = restarted.Write("c", "z");
        // The sequence continues at 3 and links to the previous entry's hash.
        Assert.Equal((3, last.Hash), (next.Sequence, next.PreviousHash));
        Assert.Equal(["a", "b", "c"], restarted.ReadRecent(10).Select(e => e.Action));
        // TotalWritten counts only this instance's writes, while ReadRecent also returns entries
        // from before the restart.
        Assert.Equal(1, restarted.TotalWritten);
    }

    [Fact]
    public void An_identity_from_before_node_keys_keeps_its_id_and_gets_keys()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "node.json");
        var id = Guid.NewGuid();
        // An identity file with only id, creation time and version, without keys.
        File.WriteAllText(file, new JsonObject { ["nodeId"] = id, ["createdAt"] = DateTimeOffset.UtcNow, ["version"] = "1.0.0" }.ToJsonString());

        var upgraded = new NodeIdentityStore(file).LoadOrCreate("2.0.0");
        var reloaded = new NodeIdentityStore(file).LoadOrCreate("2.0.0");
        // The id and the stored version stay; loading with "2.0.0" does not rewrite the version.
        Assert.Equal((id, "1.0.0"), (upgraded.NodeId, upgraded.Version));
        Assert.NotNull(upgraded.SigningPublicKeyB64);
        // Keys made during the upgrade are persisted: a second load returns the same ones.
        Assert.Equal((upgraded.PublicKeyB64, upgraded.GetSigningKeyFingerprint()), (reloaded.PublicKeyB64, reloaded.GetSigningKeyFingerprint()));
        Assert.DoesNotContain("PrivateKey", upgraded.ToString());
    }
}
