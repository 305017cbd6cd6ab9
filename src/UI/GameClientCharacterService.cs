/*
 * Adapts GameClient events to ICharacterService. The constructor subscribes to the client's
 * character-list and system-message events, and Dispose must later remove them. Each pushed list
 * replaces the roster and raises CharactersChanged. Create and Select forward to the client, and
 * Delete does nothing, matching CanDelete being false.
 */
using System;
using System.Collections.Generic;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Game.UI
{
    /// <summary>
    /// ICharacterService backed by the real protocol: the server is authoritative for names
    /// and validation, and the client just renders whatever list comes back.
    /// </summary>
    public sealed class GameClientCharacterService : ICharacterService, IDisposable
    {
        private readonly GameClient _client;
        private List<CharacterSummaryDto> _chars = new();

        public IReadOnlyList<CharacterSummaryDto> Characters => _chars;
        public event Action? CharactersChanged;
        public event Action<string>? Error;
        public bool CanDelete => false;

        public GameClientCharacterService(GameClient client)
        {
            _client = client;
            _client.CharacterList += OnList;
            _client.SystemMessage += OnSystem;
        }

        /// <summary>
        /// The incoming list is adopted by reference, not copied.
        /// </summary>
        private void OnList(List<CharacterSummaryDto> list) { _chars = list; CharactersChanged?.Invoke(); }
        /// <summary>
        /// Messages arriving outside the SelectCharacter phase are not reported as errors.
        /// </summary>
        private void OnSystem(string m) { if (_client.Phase == ClientPhase.SelectCharacter) Error?.Invoke(m); }

        /// <summary>
        /// Nothing comes back here; any new roster arrives later through OnList.
        /// </summary>
        public void Create(string name, VocationId cls, byte appearance) => _client.CreateCharacter(name, cls, appearance);
        public void Select(string characterId) => _client.SelectCharacter(characterId);
        public void Delete(string characterId) { /* not in protocol */ }

        /// <summary>
        /// Without unsubscribing, the client keeps calling this instance's handlers after it is no
        /// longer used.
        /// </summary>
        public void Dispose()
        {
            _client.CharacterList -= OnList;
            _client.SystemMessage -= OnSystem;
        }
    }
}
