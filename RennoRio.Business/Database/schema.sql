-- The library's own tables, created by AbstractPostgre.CheckDatabase() beside the host's tables
-- when they are missing. Player ids and hand ids are the host's (players.player_id,
-- hands.hand_id).

-- One note per player, definition (read_id, the definition's ID), game type, game size, table
-- type and partition ranges: how often the definition applied (instances) out of how often it
-- could have (opportunities).
CREATE TABLE IF NOT EXISTS nc_notes (
    note_id serial PRIMARY KEY,
    player_id integer NOT NULL,
    read_id text,
    prefix text NOT NULL,
    text text NOT NULL,
    raw_text text,
    instances integer NOT NULL,
    opportunities integer NOT NULL,
    net_big_blinds numeric NOT NULL,
    gametype text NOT NULL,
    gamesize text NOT NULL,
    tabletype text NOT NULL,
    min_players integer NOT NULL,
    max_players integer NOT NULL,
    min_average_stack integer NOT NULL,
    max_average_stack integer NOT NULL,
    min_occurrences integer NOT NULL,
    required_success integer NOT NULL,
    show_prefix boolean NOT NULL,
    show_opportunities boolean NOT NULL,
    show_percentage boolean NOT NULL,
    spark_range text NOT NULL,
    date_created timestamp NOT NULL,
    date_modified timestamp NOT NULL
);
CREATE INDEX IF NOT EXISTS nc_notes_player ON nc_notes (player_id);

-- The hands that made a note: the hand id, negative for a hand that was only an opportunity.
CREATE TABLE IF NOT EXISTS nc_note_hands (
    note_id integer NOT NULL REFERENCES nc_notes ON DELETE CASCADE,
    hand_id integer NOT NULL
);
CREATE INDEX IF NOT EXISTS nc_note_hands_note ON nc_note_hands (note_id);

-- A player's notes as one text per game type and size, the way the host shows them: grouped by
-- prefix, rewritten whenever the player's notes are written.
CREATE TABLE IF NOT EXISTS nc_note_texts (
    player_id integer NOT NULL,
    gametype text NOT NULL,
    gamesize text NOT NULL,
    note text NOT NULL,
    icon_id integer NOT NULL,
    date_note timestamp NOT NULL,
    PRIMARY KEY (player_id, gametype, gamesize)
);

-- The last hand ids processed per game and table type (one row).
CREATE TABLE IF NOT EXISTS nc_last_hands (
    id integer PRIMARY KEY,
    holdem_cash bigint NOT NULL,
    holdem_tournament bigint NOT NULL,
    omaha_cash bigint NOT NULL,
    omaha_tournament bigint NOT NULL
);

-- Calls and raises of players who showed down: pot ratio against hand strength.
CREATE TABLE IF NOT EXISTS nc_scatter_points (
    player_id integer NOT NULL,
    hand_id integer NOT NULL,
    street text NOT NULL,
    pot_ratio numeric NOT NULL,
    strength integer NOT NULL,
    is_raise boolean NOT NULL
);
CREATE INDEX IF NOT EXISTS nc_scatter_points_player ON nc_scatter_points (player_id);
