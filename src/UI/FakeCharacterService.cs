/*
 * Keeps the character roster in a list, optionally seeded by the constructor, with no server
 * involved. Create rejects a duplicate name through Error, or else appends a level-1 character
 * with a fresh id and raises CharactersChanged. Delete removes matches and raises the event;
 * Select only records the id.
 */
using System;
using System.Collections.Generic;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Game.UI
{
    /// <summary>Offline stand-in: an editable in-memory roster so the screen is usable without a server.</summary>
    public sealed class FakeCharacterService : ICharacterService
    {
        private readonly List<CharacterSummaryDto> _chars = new();
        public string? SelectedId { get; private set; }
        public bool CanDelete => true;

        public FakeCharacterService(System.Collections.Generic.IEnumerable<CharacterSummaryDto>? seed = null)
        { if (seed != null) _chars.AddRange(seed); }

        /// <summary>
        /// Returns the live list itself, so readers see later changes without a copy.
        /// </summary>
        public IReadOnlyList<CharacterSummaryDto> Characters => _chars;
        public event Action? CharactersChanged;
        public event Action<string>? Error;

        public void Create(string name, VocationId cls, byte appearance)
        {
            // Names compare ignoring case, so "Alice" blocks "alice".
            if (_chars.Exists(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) { Error?.Invoke("Name taken."); return; }
            _chars.Add(new CharacterSummaryDto { CharacterId = Guid.NewGuid().ToString("N"), Name = name, Vocation = cls, Level = 1, LastLogin = DateTime.Now });
            CharactersChanged?.Invoke();
        }
        /// <summary>
        /// Any id is accepted, even one not in the roster.
        /// </summary>
        public void Select(string characterId) => SelectedId = characterId;
        /// <summary>
        /// CharactersChanged fires even when no character matched.
        /// </summary>
        public void Delete(string characterId) { _chars.RemoveAll(c => c.CharacterId == characterId); CharactersChanged?.Invoke(); }
    }
}
