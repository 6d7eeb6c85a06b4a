using System.Reflection;

using BrameLor.Application.Common.Behaviours;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Licensing;
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.TimeTracking.Common;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Application.VFS.Services;

using FluentValidation;

using MediatR;

using Microsoft.Extensions.DependencyInjection;

namespace BrameLor.Application;

public static class DependencyInjection
{
	public static IServiceCollection AddApplication(this IServiceCollection services)
	{
		// Validators are registered as scoped, and only public validator types are picked up
		// because internal types are excluded.
		services.AddValidatorsFromAssembly(Assembly.GetExecutingAssembly(), ServiceLifetime.Scoped, null, false);
		// Handlers in this assembly, such as the VFS queries, are found by scanning, so a new
		// handler needs no line here.
		services.AddMediatR(cfg => cfg.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly()));

		// Validation Pipeline - регистрируем как Transient
		services.AddTransient(typeof(IPipelineBehavior<,>), typeof(ValidationBehaviour<,>));

		// Task services
		services.AddScoped<ITaskStatusLookup, TaskStatusLookup>();

		// Time Tracking services
		services.AddScoped<IScreenshotSettingsService, ScreenshotSettingsService>();

		// VFS lock release
		services.AddScoped<IFileLockReleaseService, FileLockReleaseService>();

		// License seat guard
		services.AddScoped<ILicenseSeatGuard, LicenseSeatGuard>();

		return services;
	}
}
