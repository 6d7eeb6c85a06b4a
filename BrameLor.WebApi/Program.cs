using BrameLor.Application;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddApplication();

var app = builder.Build();

app.MapMethods("/api/health", new[] { HttpMethods.Get, HttpMethods.Head }, () => Results.Ok(new { status = "Healthy" }))
    .AllowAnonymous();

app.Run();

public partial class Program;
