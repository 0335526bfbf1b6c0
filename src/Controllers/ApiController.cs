/*
 * Exposes an HTTP API over one render background service. Its endpoints queue render jobs, start
 * processing, remove queue items, add threads, pause or continue, and read or change mirror and
 * CPU-limit settings, mostly answering with a JSON object holding a Result field. The controller
 * keeps no state of its own and delegates to the injected service. A run request with a payload
 * first clears finished jobs when none remain unfinished, then fills the queue, then starts the
 * next renders.
 */
using System;
using BGRendererMax.Models;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;

namespace BGRendererMax.Controllers
{
    /// <inheritdoc />
    public class ApiController : Controller
    {
        private readonly AeRendererHostedService _aerender;

        public ApiController(
            BackgroundService aerender,
            IHostApplicationLifetime appLifetime
        )
        {
            // The service arrives as a BackgroundService and is cast to the concrete type, so any
            // other registered implementation throws InvalidCastException here.
            _aerender = (AeRendererHostedService) aerender;
        }

        [HttpGet("/")]
        public string Greet() => "BGRendererMax Worker is running";

        [Consumes("application/json")]
        [HttpPost("/api/run")]
        public ActionResult RunAe([FromBody] BGRendererInput input)
        {
            try
            {
                // With a null payload nothing is queued or cleared, and the request only starts
                // processing whatever is already queued.
                if (input.Payload != null)
                {
                    // Finished jobs are dropped only once nothing is pending, so the results of a
                    // batch still in progress stay visible.
                    if (!_aerender.HasUnfinishedJobs()) _aerender.ClearFinishedJobs();
                    var args = new BgRendererArgsProxy(input.Payload);
                    _aerender.FillQueue(args);
                }
                
                _aerender.StartProcessingNextRenders();
            }
            catch (Exception e)
            {
                // Any exception from clearing, queuing or starting is written to the console and
                // answered with a 400 that has no body.
                Console.WriteLine(e);
                return BadRequest();
            }


            return Json(new {Result = "OK"});
        }

        [Consumes("application/json")]
        [HttpPost("/api/schedule")]
        public ActionResult ScheduleQueueItems([FromBody] BGRendererInput input)
        {
            // Unlike RunAe, this only adds to the queue: it neither clears finished jobs nor
            // starts renders.
            var args = new BgRendererArgsProxy(input.Payload);
            _aerender.FillQueue(args);
            return Json(new {Result = "OK"});
        }

        [Consumes("application/json")]
        [HttpPost("/api/remove")]
        public ActionResult RemoveQueueItems([FromBody] RenderQueueItemRemovePayload input)
        {
            var operation = input.Operation;
            var result = _aerender.RemoveFromQueue(operation);

            // A false result from the service becomes a 400 carrying the explanatory message; true
            // gives OK.
            return result ? Json(new {Result = "OK"}) : BadRequest(new {Result = "Invalid operation for this item."});
        }

        [Consumes("application/json")]
        [HttpPost("/api/addThread")]
        public ActionResult AddThread()
        {
            _aerender.AddThread();
            return Json(new {Result = "OK"});
        }

        [HttpGet("/api/model")]
        public AeRendererState GetModel()
        {
            return _aerender.GetModel();
        }

        [HttpGet("/api/killApp")]
        [Consumes("application/json")]
        public ActionResult KillApp()
        {
            // Both killApp routes only log and report AppKilled; they take no other action.
            Console.WriteLine("Controllable Exception. Doing nothing.");
            return Json(new {Result = "AppKilled"});
        }   
        
        [HttpPost("/api/killApp")]
        [Consumes("application/json")]
        public ActionResult KillAppPost()
        {
            Console.WriteLine("Controllable Exception. Doing nothing.");
            return Json(new {Result = "AppKilled"});
        }

        [HttpGet("/api/serviceKey")]
        [EnableCors]
        public ServiceKey GetServiceKey() => _aerender.GetServiceKey();

        [Consumes("application/json")]
        [HttpPost("/api/mirrorConfig")]
        [EnableCors]
        public async System.Threading.Tasks.Task<ActionResult> SetMirrorServiceConfig([FromBody] MirrorService input)
        {
            // Only IsActive and ServerUrl are copied into a fresh object before it is passed to
            // the service.
            var value = new MirrorService {IsActive = input.IsActive, ServerUrl = input.ServerUrl};
            return await _aerender.SetMirrorService(value) ? Json(new {Result = "OK"}) : BadRequest();
        }

        [Consumes("application/json")]
        [HttpPost("/api/cpulimit")]
        [EnableCors]
        public async System.Threading.Tasks.Task<ActionResult> SetCPULimit([FromBody] CPUStats input)
        {
            var value = new CPUStats {Limit = input.Limit};
            if (await _aerender.SetCPULimit(value))
            {
                // The throttler runs only after the service accepts the new limit; a rejected
                // limit returns 400 without starting it.
                _aerender.RunProcessThrottler();
                return Json(new {Result = "OK"});
            }

            return BadRequest();
        }

        [HttpGet("/api/mirrorConfig")]
        [EnableCors]
        public MirrorService GetMirrorServiceConfig()
        {
            return _aerender.GetMirrorServiceConfig();
        }

        [Consumes("application/json")]
        [HttpPost("/api/pause")]
        [EnableCors]
        public async System.Threading.Tasks.Task<ActionResult> Pause([FromBody] PauseOperationPayload input)
        {
            return await _aerender.Pause(input.Operation) ? Json(new {Result = "OK"}) : BadRequest();
        }

        [HttpGet("/api/playSound")]
        [EnableCors]
        public async System.Threading.Tasks.Task<ActionResult> PlaySound()
        {
            await _aerender.RunAudioPlayer();
            return Json(new {Result = "OK"});
        }

        [HttpGet("/api/getFfmpegSettings")]
        [EnableCors]
        public FfmpegSettings GetFfmpegSettings()
        {
            // Returns a default-constructed settings object instead of asking the service.
            return new();
        }

    }
}
