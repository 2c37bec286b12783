using System;
using System.Collections;
using System.Text;
using Assets.Scripts.App;
using Assets.Scripts.Auth;
using UnityEngine;

namespace Assets.Scripts.Scenes.ArCon
{
    /// <summary>
    /// Uploads a solved task (task + solution) into the server archive; failures are only logged.
    /// </summary>
    public static class GameArchiveClient
    {
        /// <summary>
        /// Uploads the game only when it has a task and a non-empty solution; otherwise does nothing.
        /// </summary>
        public static IEnumerator PostSolveRoutine(Game game, int solutionValue)
        {
            if (game == null || game.t == null || game.s == null || game.sol == null || game.sol.Length == 0)
            {
                yield break; // nothing solvable → nothing to archive
            }

            // Built before the request because C# forbids yield return inside a try that has a
            // catch clause.
            string requestJson;
            try
            {
                requestJson = BuildSolveRequestJson(game, solutionValue);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("GameArchiveClient: failed to build request: " + ex.Message);
                yield break;
            }

            yield return GServerAPIClient.PostJson("/games/archive/solve?app=" + Uri.EscapeDataString(ApplicationSettings.AppCode), requestJson, delegate(ApiResult result)
            {
                // A null result is treated like success and logs nothing.
                if (result == null || result.Success) return; // fire-and-forget: quiet on success
                Debug.LogWarning("GameArchiveClient: archive upsert failed status=" + result.StatusCode + " detail=" + (result.ErrorDetail ?? result.Body));
            });
        }

        /// <summary>Request body: game_id, task {t, s}, solution {sol} and solution_value.</summary>
        public static string BuildSolveRequestJson(Game game, int solutionValue)
        {
            if (game == null) throw new ArgumentNullException("game");
            // Negative values are clamped, so the body never carries a solution_value below zero.
            if (solutionValue < 0) solutionValue = 0;
            // The id is hashed from the task alone (t and s), so every solution of the same task
            // maps to the same archive entry.
            string gameId = GamePayload.ComputeGameId(new Game { t = game.t, s = game.s });

            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"game_id\":").Append(MyJsonUtil.ToJson(gameId));
            sb.Append(",\"task\":{");
            // Only t may contain missing values; s and sol are written without that allowance.
            sb.Append("\"t\":"); Game.AppendXyValueArr(sb, game.t, game.Representation, asString: !game.IsDecimalRepresentation, allowMissingValue: true);
            sb.Append(",\"s\":"); Game.AppendXyValueArr(sb, game.s, game.Representation, asString: !game.IsDecimalRepresentation);
            sb.Append('}');
            sb.Append(",\"solution\":{");
            sb.Append("\"sol\":"); Game.AppendXyValueArr(sb, game.sol, game.Representation, asString: !game.IsDecimalRepresentation);
            sb.Append('}');
            sb.Append(",\"solution_value\":").Append(solutionValue);
            sb.Append('}');
            return sb.ToString();
        }
    }
}
