/*
 * Keeps animation clips by name plus one active clip and its elapsed time; Play restarts the clock
 * only when switching clips, and GetPose resets the pose before the active clip fills it.
 */
using System.Collections.Generic;

namespace Buildaria.Character
{
    public class CharacterAnimator
    {
        readonly Dictionary<string, ICharacterAnimation> _clips = new();
        ICharacterAnimation _active;
        float _time;

        public void Register(ICharacterAnimation animation) => _clips[animation.Name] = animation;

        public void Play(string name)
        {
            if (_clips.TryGetValue(name, out var clip) && clip != _active) { _active = clip; _time = 0f; }
        }

        public void Update(float dt) => _time += dt;

        public void GetPose(CharacterPose pose)
        {
            pose.Reset();
            _active?.GetPose(_time, pose);
        }
    }
}
