var builder = WebApplication.CreateBuilder(args);

var app = builder.Build();

app.MapMethods("/api/health", new[] { HttpMethods.Get, HttpMethods.Head }, () => Results.Ok(new { status = "Healthy" }))
    .AllowAnonymous();

app.Run();

public partial class Program;
