// Example: a worker derived from SybaseDapperWorker that keeps names in the database named by the
// first argument; on this machine it runs on the SQLite stand-in of stubs/AdoNetCore.AseClient.
using System.Data;
using Dapper;
using GallaTor.Data.Sybase;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using var services = new ServiceCollection().AddLogging(logging => logging.AddConsole()).BuildServiceProvider();
// With no arguments Database is empty, so the worker's first call throws
// InvalidOperationException, which the catch below prints.
var settings = new SybaseDBSettings { DataSource = "localhost", Port = 5000, Database = args.FirstOrDefault() ?? string.Empty, Uid = "sa", Pwd = "secret" };
// This prints the masked form, with Uid and Pwd shown as asterisks.
Console.WriteLine(new SybaseConnectionString(settings));

try {
    var worker = new NamesWorker(settings, services);
    // "if not exists" lets the program run again on the same database without failing.
    worker.Execute(new CommandDefinition("create table if not exists names (name varchar(100))"));
    foreach (var name in args.Skip(1)) {
        worker.Execute(new CommandDefinition("insert into names (name) values (@name)", new { name }));
    }

    Console.WriteLine($"Query: {string.Join(", ", worker.Query<string>(new CommandDefinition("select name from names")))}");
    var table = worker.GetDataTable(new CommandDefinition("select name from names"));
    Console.WriteLine($"GetDataTable: {string.Join(", ", table.Rows.Cast<DataRow>().Select(row => row["name"]))}");
    // commandTimeout also bounds the async read, which is cancelled when it runs out.
    var count = await worker.QueryAsync<int>(new CommandDefinition("select count(*) from names", commandTimeout: 30));
    Console.WriteLine($"QueryAsync: {count.Single()} rows");
    return 0;
}
catch (Exception exception) {
    Console.WriteLine(exception.Message);
    return 1;
}

internal sealed class NamesWorker(SybaseDBSettings settings, IServiceProvider serviceProvider) : SybaseDapperWorker(settings, serviceProvider);
