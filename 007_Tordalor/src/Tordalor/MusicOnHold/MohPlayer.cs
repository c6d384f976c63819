/*
 * Plays a hold-music file in a loop on the audio flows attached to it. The constructor sets the
 * player to automatic mode, subscribes to its state changes and resolves the media directory
 * beside the executing assembly. BeginPrepareAndPlay loads the configured WMA file only the first
 * time, preparing it asynchronously in buffered mode; SourcePrepared then sets the source and
 * starts the player. Later calls just start the existing source and complete at once. When a play
 * completes, PlayerStateChanged starts the player again, which produces the loop.
 */
namespace Tordalor.MusicOnHold
{
	using global::Tordalor.Media;
	using NLog;
	using Microsoft.Rtc.Collaboration.AudioVideo;
	using System;
	using System.IO;
	using System.Reflection;
	using Utilities;

	internal class MohPlayer
	{
		private static Logger log = LogManager.GetCurrentClassLogger();

		private Player _player;
		private string _mediaDirectoryPath;

		public MohPlayer()
		{
			_player = new Player();
			_player.SetMode(PlayerMode.Automatic);
			_player.StateChanged += PlayerStateChanged;

			// Store the media directory
			string assemblyFilePath = Assembly.GetExecutingAssembly().Location;
			_mediaDirectoryPath = Path.Combine(Path.GetDirectoryName(assemblyFilePath), PlayerHelper.MediaDirectoryName);
		}

		public void AttachFlow(AudioVideoFlow flow)
		{
			_player.AttachFlow(flow);
		}

		public void DetachFlow(AudioVideoFlow flow)
		{
			_player.DetachFlow(flow);
		}

		private void PlayerStateChanged(object sender, PlayerStateChangedEventArgs e)
		{
			log.Info("MOH player state changed '{0}' --> '{1}' ({2})", e.PreviousState, e.State, e.TransitionReason);

			// Only a finished play triggers a restart; other transitions are just logged.
			if (e.TransitionReason == PlayerStateTransitionReason.PlayCompleted)
			{
				try
				{
					_player.Start();
					log.Debug("MOH player restarted after completing play");
				}
				catch (Exception ex)
				{
					log.WarnException("Error restarting MOH player", ex);
				}
			}
		}

		public IAsyncResult BeginPrepareAndPlay(AsyncCallback userCallback, object state)
		{
			var asyncResult = new AsyncResultNoResult(userCallback, state);

			if (_player.Source == null)
			{
				var source = new WmaFileSource(Path.Combine(_mediaDirectoryPath, AppConfig.Instance.GeneralConfig.mediaMOH));
				// Data carries the new source to SourcePrepared, which reads it back through the
				// async state.
				asyncResult.Data = source;
				source.BeginPrepareSource(MediaSourceOpenMode.Buffered, SourcePrepared, asyncResult);
			}
			else
			{
				if (_player.State != PlayerState.Started)
				{
					_player.Start();
				}

				// The source is already loaded, so the result is completed on the calling thread.
				asyncResult.SetAsCompleted(null, true /* completed synchronously */);
			}

			return asyncResult;
		}

		public void EndPrepareAndPlay(IAsyncResult ar)
		{
			(
				ar as AsyncResultNoResult
			).EndInvoke();
		}

		private void SourcePrepared(IAsyncResult ar)
		{
			AsyncResultNoResult asyncResult = ar.AsyncState as AsyncResultNoResult;
			WmaFileSource source = asyncResult.Data as WmaFileSource;

			try
			{
				source.EndPrepareSource(ar);
			}
			catch (Exception ex)
			{
				log.WarnException("Error EndPrepareSource MOH file", ex);
				// The exception is stored in the async result for EndPrepareAndPlay, and the
				// player is left untouched.
				asyncResult.SetAsCompleted(ex, false);
				return;
			}

			// This is checked again because another preparation may have set a source while this
			// one was preparing.
			if (_player.Source == null)
			{
				try
				{
					_player.SetSource(source);
				}
				catch (Exception ex)
				{
					log.WarnException("Error player.SetSource MOH file", ex);
					asyncResult.SetAsCompleted(ex, false);
					return;
				}
			}
			else
			{
				// _player already contains similar source, no need to keep this one
				source.Close();
			}

			// Start the player
			if (_player.State != PlayerState.Started)
			{
				try
				{
					_player.Start();
				}
				catch (Exception ex)
				{
					log.WarnException("Error starting MOH player", ex);
					asyncResult.SetAsCompleted(ex, false);
					return;
				}
			}

			asyncResult.SetAsCompleted(null, false);
		}

		/// <summary>
		/// Ends a prepare-and-play operation and logs any failure instead of letting it propagate.
		/// </summary>
		private void PlayerStarted(IAsyncResult ar)
		{
			try
			{
				EndPrepareAndPlay(ar);
			}
			catch (Exception ex)
			{
				log.WarnException("Error preparing/playing MOH", ex);
			}
		}
	}
}
