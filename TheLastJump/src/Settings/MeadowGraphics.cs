/*
 * Adjusts the active scene's camera, sun, global volume, follow camera and global texture mip
 * limit to match a GraphicsOptions choice, recording each original value it changes. Apply touches
 * only settings whose level differs from High, so the High preset returns an instance with nothing
 * to undo. Dispose puts the recorded values back and destroys the cloned volume profile. Apply
 * also calls Dispose when a step throws, so a partial change is rolled back before the exception
 * escapes.
 */
using System;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace TheLastJump.Settings
{
    /// <summary>Temporary actual graphics settings for the meadow camera.</summary>
    internal sealed class MeadowGraphics : IDisposable
    {
        Camera _camera;
        UniversalAdditionalCameraData _data;
        bool _allowMsaa, _renderShadows;
        AntialiasingMode _antiAliasing;
        UniversalAdditionalLightData _sun;
        SoftShadowQuality _shadowQuality;
        Volume _volume;
        VolumeProfile _previousProfile, _localProfile;
        CinemachineCamera _follow;
        Scene _scene;
        /// <summary>
        /// _farClip stays 0 unless SetDistance ran; Dispose uses that to decide whether to restore
        /// fog.
        /// </summary>
        float _farClip, _fog;
        /// <summary>
        /// Null when the global mip limit was left unchanged.
        /// </summary>
        int? _mipLimit;
        bool _disposed;

        /// <summary>
        /// Instances come only from Apply.
        /// </summary>
        MeadowGraphics() { }

        public static MeadowGraphics Apply(GraphicsOptions options, Camera camera, CinemachineCamera follow,
            Volume volume)
        {
            if (options == null || !options.IsValid)
                throw new ArgumentException("Invalid graphics options.", nameof(options));
            // Unity's bool check on the camera also rejects a destroyed camera.
            if (!camera || !Application.IsPlaying(camera.gameObject) ||
                camera.gameObject.scene != SceneManager.GetActiveScene())
            {
                throw new InvalidOperationException("The meadow camera must belong to the active playing scene.");
            }

            var graphics = new MeadowGraphics();
            if (options.Preset == GraphicsOptions.High)
                return graphics;
            try
            {
                // Each setter compares its objects against this scene.
                graphics._scene = camera.gameObject.scene;
                if (options.Shadows != GraphicsOptions.High ||
                    options.AntiAliasing != GraphicsOptions.High)
                    graphics.SetCamera(camera, options.Shadows, options.AntiAliasing);
                if (options.Effects != GraphicsOptions.High)
                    graphics.SetEffects(volume, options.Effects);
                if (options.Distance != GraphicsOptions.High)
                    graphics.SetDistance(follow, options.Distance);

                // Texture level 0 gives mip limit 2 and level 1 gives 1, dropping that many mip
                // levels. The old limit is recorded only when it actually changes.
                var mipLimit = GraphicsOptions.High - options.Textures;
                if (options.Textures != GraphicsOptions.High &&
                    QualitySettings.globalTextureMipmapLimit != mipLimit)
                {
                    graphics._mipLimit = QualitySettings.globalTextureMipmapLimit;
                    QualitySettings.globalTextureMipmapLimit = mipLimit;
                }
                return graphics;
            }
            catch
            {
                // Restores whatever earlier steps changed, then rethrows.
                graphics.Dispose();
                throw;
            }
        }

        void SetCamera(Camera camera, int shadows, int aa)
        {
            if (!camera.TryGetComponent(out UniversalAdditionalCameraData data))
                throw new InvalidOperationException("The meadow camera needs URP camera data.");
            // Both checks run before anything changes, so these failures leave the camera
            // untouched.
            if (aa == GraphicsOptions.Medium && !data.renderPostProcessing)
                throw new InvalidOperationException("FXAA requires post-processing on the meadow camera.");
            _camera = camera;
            _data = data;
            // All three values are recorded before any change, so Dispose can restore them
            // together.
            _allowMsaa = camera.allowMSAA;
            _antiAliasing = data.antialiasing;
            _renderShadows = data.renderShadows;
            if (aa != GraphicsOptions.High)
            {
                camera.allowMSAA = false;
                data.antialiasing = aa == GraphicsOptions.Medium
                    ? AntialiasingMode.FastApproximateAntialiasing
                    : AntialiasingMode.None;
            }
            // Low turns shadows off entirely, Medium lowers the sun's soft shadow quality, and
            // High leaves shadows alone.
            if (shadows == GraphicsOptions.Low)
            {
                data.renderShadows = false;
                return;
            }
            if (shadows == GraphicsOptions.Medium)
            {
                var light = RenderSettings.sun;
                if (!light || light.gameObject.scene != _scene ||
                    !light.TryGetComponent(out _sun))
                    throw new InvalidOperationException("The meadow sun needs URP light data.");
                _shadowQuality = _sun.softShadowQuality;
                _sun.softShadowQuality = SoftShadowQuality.Medium;
            }
        }

        void SetEffects(Volume volume, int level)
        {
            if (!volume || volume.gameObject.scene != _scene || !volume.isGlobal)
                throw new InvalidOperationException("The meadow needs its global volume.");
            _volume = volume;
            // HasInstantiatedProfile is checked first because reading volume.profile otherwise
            // gives the volume its own copy. _previousProfile stays null when it had none.
            _previousProfile = volume.HasInstantiatedProfile() ? volume.profile : null;
            var original = _previousProfile ? _previousProfile : volume.sharedProfile;
            if (!original)
                throw new InvalidOperationException("The meadow volume has no profile.");
            // Components are cloned into a new profile, so changing them leaves the original
            // profile's components as they were.
            _localProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            foreach (var component in original.components)
                _localProfile.components.Add(UnityEngine.Object.Instantiate(component));
            if (!_localProfile.TryGet(out Bloom bloom) ||
                !_localProfile.TryGet(out ScreenSpaceAmbientOcclusionVolumeOverride ssao))
                throw new InvalidOperationException("The meadow profile needs bloom and ambient occlusion.");

            // Marks every SSAO parameter as overriding so the values set below take effect.
            ssao.SetAllOverridesTo(true);
            // Apply never passes High, so the final branch is Ultra.
            if (level == GraphicsOptions.Low)
            {
                ssao.intensity = 0;
                bloom.intensity.Override(0);
            }
            else if (level == GraphicsOptions.Medium)
            {
                ssao.quality = ScreenSpaceAmbientOcclusionQuality.Low;
                bloom.downscale.Override(BloomDownscaleMode.Quarter);
                bloom.maxIterations.Override(4);
            }
            else
                ssao.quality = ScreenSpaceAmbientOcclusionQuality.High;
            volume.profile = _localProfile;
        }

        void SetDistance(CinemachineCamera follow, int level)
        {
            if (!follow || follow.gameObject.scene != _scene)
                throw new InvalidOperationException("The meadow needs its Cinemachine camera.");
            _follow = follow;
            _farClip = follow.Lens.FarClipPlane;
            _fog = RenderSettings.fogDensity;
            // Apply never passes High, so the last case is Ultra. The far clip never drops below
            // 400, so Low and Medium both use 400 and Ultra uses 550.
            var target = level == GraphicsOptions.Low ? 190
                : level == GraphicsOptions.Medium ? 300 : 550;
            follow.Lens.FarClipPlane = Mathf.Max(400, target);
            // Fog scales by old far clip over target. With a far clip of 400 and density 0.01, Low
            // gives about 0.021 and Ultra about 0.0073.
            RenderSettings.fogDensity = _fog * _farClip / target;
        }

        public void Dispose()
        {
            // Later calls do nothing.
            if (_disposed) return;
            _disposed = true;
            if (_mipLimit.HasValue)
                QualitySettings.globalTextureMipmapLimit = _mipLimit.Value;
            // Unity's bool checks skip objects destroyed since Apply.
            if (_camera) _camera.allowMSAA = _allowMsaa;
            if (_data)
            {
                _data.antialiasing = _antiAliasing;
                _data.renderShadows = _renderShadows;
            }
            if (_sun) _sun.softShadowQuality = _shadowQuality;
            if (_follow) _follow.Lens.FarClipPlane = _farClip;
            // The saved fog belongs to the meadow scene; another scene keeps its own.
            if (_farClip > 0 && SceneManager.GetActiveScene() == _scene)
                RenderSettings.fogDensity = _fog;
            if (_localProfile)
            {
                // Only undo our profile; a later menu choice may have replaced it.
                if (_volume && _volume.HasInstantiatedProfile() && _volume.profile == _localProfile)
                    _volume.profile = _previousProfile;
                // The cloned components and profile are destroyed even when the volume now uses
                // another profile.
                foreach (var component in _localProfile.components)
                    UnityEngine.Object.Destroy(component);
                _localProfile.components.Clear();
                UnityEngine.Object.Destroy(_localProfile);
            }
        }
    }
}
