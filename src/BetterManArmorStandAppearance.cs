/*
 * Each frame after Start, the GameObject is passed to ApplyPlayerLook or ApplyConfiguredColours,
 * as MatchMyCharacter selects, until one returns true or 60 seconds pass.
 */
using UnityEngine;

namespace BetterMan
{
    public class BetterManArmorStandAppearance : MonoBehaviour
    {
        private bool _applied;
        private float _giveUpAt;
        private const float AttemptWindow = 60f;

        private void Start()
        {
            // A component started at 5 seconds gives up after 65.
            _giveUpAt = Time.time + AttemptWindow;
        }

        private void LateUpdate()
        {
            // Retried each frame until it succeeds, or until the attempt window runs out.
            if (_applied) return;
            if (Time.time > _giveUpAt)
            {
                // A disabled component gets no further LateUpdate calls, so retrying ends here.
                enabled = false;
                return;
            }

            // The setting is read each frame, so changing it before success switches methods.
            if (BetterManPlugin.MatchMyCharacter.Value)
            {
                if (Appearance.ApplyPlayerLook(gameObject))
                {
                    _applied = true;
                }
            }
            else if (Appearance.ApplyConfiguredColours(gameObject))
            {
                _applied = true;
            }
        }
    }
}
