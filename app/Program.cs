/*
 * Builds and runs the web host, adding the Allelor setup before Build and its exception hook ahead
 * of the controller routes.
 */
using Allelor.Core;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.createAllelorAppliction(allelor => { });
var app = builder.Build();
app.useAllelorException();
app.MapControllers();
app.Run();
