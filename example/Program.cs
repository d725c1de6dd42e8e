/*
 * Runs the example site on the CMS host, scanning the assembly holding DAMUiOptions for add-on
 * services, and initializes modules before mapping routes.
 */
using EPiServer.Cms.WelcomeIntegration.UI;
using EPiServer.Framework.Initialization;
using Example;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.AddDAMUi();
builder.Services.AddCmsHost(typeof(DAMUiOptions).Assembly);
builder.Services.AddSingleton<PageNames>();

var app = builder.Build();
new InitializationEngine(app.Services).Initialize();
app.MapControllers();
app.MapCmsHost();
app.Run();

public partial class Program { }
