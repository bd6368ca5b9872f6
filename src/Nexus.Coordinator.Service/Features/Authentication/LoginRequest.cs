/*
 * Carries the login name and password submitted for sign-in.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Nexus.Coordinator.Service.Data;

namespace Nexus.Coordinator.Service.Features.Authentication;

public sealed record LoginRequest(string LoginName, string Password);
