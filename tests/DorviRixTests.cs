/*
 * Checks the Eldeto event writers. When ETW_STANDIN_LOG names a file, each write appends one
 * tab-separated line whose field 1 is the event id and whose fields from index 4 on are the
 * payload. When the variable is unset, each write still returns true. Both tests restore the
 * variable's old value afterwards.
 */
using System;
using System.IO;
using System.Linq;
using DorviRix.Namespace;
using Xunit;

public class DorviRixTests
{
    const string Var = "ETW_STANDIN_LOG";

    static bool[] WriteOneOfEachShape() => new[]
    {
        Eldeto.EventWriteSSM_SERVER_POLICY_PROBLEM("E1", "T1", "Alert", "Critical", "Fan\tfailed", "12:00"),
        Eldeto.EventWriteSSM_SERVICE_DATA("10.0.0.1", "H1", "S1", "2026-01-01", "OK"),
        Eldeto.EventWriteSSM_HOST_DATA("10.0.0.1", "H1", "2026-01-01", "OK"),
        Eldeto.EventWriteSSM_DATA("10.0.0.1", "2026-01-01", "OK"),
    };

    [Fact]
    public void SessionGetsEachEventWithItsFieldsInOrder()
    {
        string saved = Environment.GetEnvironmentVariable(Var), log = Path.GetTempFileName();
        try
        {
            Environment.SetEnvironmentVariable(Var, log);
            Assert.All(WriteOneOfEachShape(), Assert.True);
            string[] lines = File.ReadAllLines(log);
            // There is one line per write, in call order.
            Assert.Equal(new[] { "40001", "10003", "10002", "10001" }, lines.Select(l => l.Split('\t')[1]));
            // A tab inside a value is written as a backslash followed by t, so splitting on tab
            // keeps the field count.
            Assert.Equal(new[] { "E1\tT1\tAlert\tCritical\tFan\\tfailed\t12:00",
                "10.0.0.1\tH1\tS1\t2026-01-01\tOK", "10.0.0.1\tH1\t2026-01-01\tOK", "10.0.0.1\t2026-01-01\tOK" },
                lines.Select(l => string.Join("\t", l.Split('\t').Skip(4))));
            // The service-data line begins with fixed header fields ahead of the payload.
            Assert.StartsWith("e58f0ebc-0309-4daf-bea9-7487a149fd5a\t10003\t17\t0x4000000000000000\t", lines[1]);
        }
        finally
        {
            Environment.SetEnvironmentVariable(Var, saved);
            File.Delete(log);
        }
    }

    [Fact]
    public void WithoutSessionEachSucceeds()
    {
        string saved = Environment.GetEnvironmentVariable(Var);
        try
        {
            // Setting the variable to null removes it from the environment.
            Environment.SetEnvironmentVariable(Var, null);
            Assert.All(WriteOneOfEachShape(), Assert.True);
        }
        finally
        {
            Environment.SetEnvironmentVariable(Var, saved);
        }
    }
}
