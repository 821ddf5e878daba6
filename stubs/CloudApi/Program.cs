// Stands in for the cloud user-import API, which can't be had here. It serves GET, POST and DELETE
// on /api/UserImport with Basic authentication and keeps, in memory, one list of users per login.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ADImporter;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
WebApplication app = builder.Build();

Dictionary<string, List<UserSync>> accounts = new Dictionary<string, List<UserSync>>();

// Every request needs a Basic login; the login chooses the company's list of users.
app.Use(async (context, next) =>
{
    string header = context.Request.Headers.Authorization.ToString();
    string login = null;
    if (header.StartsWith("Basic "))
    {
        login = Encoding.ASCII.GetString(Convert.FromBase64String(header.Substring(6))).Split(':')[0];
    }
    if (string.IsNullOrEmpty(login))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    lock (accounts)
    {
        if (!accounts.ContainsKey(login)) accounts[login] = new List<UserSync>();
        context.Items["users"] = accounts[login];
    }
    await next();
});

app.MapGet("/api/UserImport", (HttpContext context) =>
{
    List<UserSync> users = (List<UserSync>)context.Items["users"];
    lock (users) return users.ToList();
});

// A user without Id is created, one with a known Id replaces that user; one without Email, with
// another user's Email or with an unknown Id is refused.
app.MapPost("/api/UserImport", (HttpContext context, UsersPost post) =>
{
    List<UserSync> users = (List<UserSync>)context.Items["users"];
    PostResponse response = new PostResponse();
    lock (users)
    {
        foreach (UserSync user in post.Users)
        {
            string error = null;
            if (string.IsNullOrEmpty(user.Email)) error = "Email is required";
            else if (user.Id != null && !users.Any(u => u.Id == user.Id)) error = "Unknown user";
            else if (users.Any(u => u.Id != user.Id && string.Equals(u.Email, user.Email, StringComparison.OrdinalIgnoreCase)))
            {
                error = "Email is used by another user";
            }

            if (error != null)
            {
                response.Errors.Add(new PostError { UserId = user.Id, UserEmail = user.Email, ErrorMessage = error });
                response.InvalidUserCount++;
                continue;
            }

            if (user.Id == null)
            {
                user.Id = Guid.NewGuid().ToString();
                users.Add(user);
                if (post.SendPassword) Console.WriteLine("Password sent to {0}", user.Email);
            }
            else
            {
                users[users.FindIndex(u => u.Id == user.Id)] = user;
            }
            response.ValidUserCount++;
        }
    }
    return response;
});

app.MapDelete("/api/UserImport", (HttpContext context, [FromBody] UsersDeleteBody delete) =>
{
    List<UserSync> users = (List<UserSync>)context.Items["users"];
    lock (users) users.RemoveAll(u => delete.UserIds.Contains(u.Id));
    return Results.Ok();
});

app.Run();

/// <summary>
/// The DELETE body; the program's UsersDelete has no constructor that a reader can call.
/// </summary>
record UsersDeleteBody(string IdentificationCode, List<string> UserIds);
